/*
 * On Start, passes this component to DoLocalize of each LocalizeTarget found on its own object and
 * its children.
 */
using UnityEngine;

namespace Blaze.I18N
{
    public class Localize : MonoBehaviour
    {
        private void Start()
        {
            var targets = GetComponentsInChildren<LocalizeTarget>();
            foreach (var localizeTarget in targets)
            {
                localizeTarget.DoLocalize(this);
            }
        }
    }
}
