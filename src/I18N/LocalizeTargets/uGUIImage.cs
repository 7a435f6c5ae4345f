/*
 * Localize target bound to a uGUI Image component, named uGUI Image.
 */
using UnityEngine.UI;

namespace Blaze.I18N.LocalizeTargets
{
    [LocalizeTargetDescriptor("uGUI Image")]
    public class uGUIImage : LocalizeTarget<Image>
    {
        public override void DoLocalize(Localize localize)
        {
        }
    }
}
