/*
 * Localize target bound to a uGUI RawImage component, named uGUI RawImage.
 */
using UnityEngine.UI;

namespace Blaze.I18N.LocalizeTargets
{
    [LocalizeTargetDescriptor("uGUI RawImage")]
    public class uGUIRawImage : LocalizeTarget<RawImage>
    {
        public override void DoLocalize(Localize localize)
        {
        }
    }
}
