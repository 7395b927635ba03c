// Stand-in for R2API's content registration: our own plain code written from the plug-in's calls.
using RoR2;
using UnityEngine;

namespace R2API
{
    public static class ContentAddition
    {
        // Registers an effect prefab with the EffectCatalog; one without an EffectComponent is refused.
        public static bool AddEffect(GameObject effect)
        {
            if (!effect || !effect.GetComponent<EffectComponent>()) return false;
            EffectCatalog.Register(effect);
            return true;
        }
    }
}
