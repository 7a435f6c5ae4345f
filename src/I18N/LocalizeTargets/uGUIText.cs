/*
 * Localize target bound to a uGUI Text component, named uGUI Text.
 */
using UnityEngine.UI;

namespace Blaze.I18N.LocalizeTargets
{
    [LocalizeTargetDescriptor("uGUI Text")]
    public class uGUIText : LocalizeTarget<Text>
    {
        public override void DoLocalize(Localize localize)
        {
        }
    }
}
