/*
 * Web request loader for textures: GetRequest makes a texture request, and Texture2D reads the
 * decoded texture from its handler, which is null before a request exists.
 */
using Blaze.Logging;
using UnityEngine;
using UnityEngine.Networking;

namespace Blaze.Loaders
{
    public sealed class UnityWebRequestTextureLoader : UnityWebRequestLoader
    {
        private readonly Log mLog = LogManager.GetLogger(typeof(UnityWebRequestTextureLoader));

        public bool IsReadable { get; private set; }

        public Texture2D Texture2D
        {
            get
            {
                var dh = UnityWebRequest?.downloadHandler as DownloadHandlerTexture;
                return dh?.texture;
            }
        }

        public UnityWebRequestTextureLoader SetReadable(bool isReadable)
        {
            IsReadable = isReadable;
            return this;
        }

        protected override UnityWebRequest GetRequest()
        {
            // The second argument is nonReadable, so SetReadable(true) keeps pixel data readable
            // from script.
            return UnityWebRequestTexture.GetTexture(GetUrl(), !IsReadable);
        }
    }
}
