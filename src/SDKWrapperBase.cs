using System;
using UnityEngine;

namespace Blaze
{
    public abstract class SdkWrapperBase : MonoBehaviour
    {
        private XLua.LuaFunction mHandler;

        protected abstract string ProviderName { get; }

        protected XLua.LuaTable Config { get; private set; }

        /// <summary>
        /// If the table has no from_sdk_wrapper function, Config stays null and OnInit is not
        /// called.
        /// </summary>
        public void Init(XLua.LuaTable sdk)
        {
            mHandler = sdk.Get<XLua.LuaFunction>("from_sdk_wrapper");

            if (mHandler == null)
            {
                Debug.LogError("找不到事件处理方法：from_sdk_wrapper");
                return;
            }

            Config = sdk.Get<XLua.LuaTable>("config");


            OnInit();
        }

        /// <summary>
        /// The Lua handler receives the provider name first, so one function can serve every SDK.
        /// With no handler (none found by Init, or the wrapper destroyed meanwhile) the event is
        /// dropped.
        /// </summary>
        public void SendToGame(string eventName, object args = null)
        {
            MainThreadFiber.Execute(() => { mHandler?.Action(ProviderName, eventName, args); });
        }

        protected virtual void OnDispose()
        {
        }

        protected virtual void OnInit()
        {
        }

        /// <summary>
        /// Hidden, unsaved and kept across scene loads.
        /// </summary>
        private void Awake()
        {
            DontDestroyOnLoad(gameObject);
            hideFlags = HideFlags.HideAndDontSave;
        }

        /// <summary>
        /// OnDispose runs before the Lua references are dropped, so subclasses can still use Config
        /// there.
        /// </summary>
        private void OnDestroy()
        {
            OnDispose();

            mHandler = null;

            Config = null;
        }
    }
}
