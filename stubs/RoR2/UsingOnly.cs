// Stand-ins for namespaces the plug-in only names in its using lines (RoR2.Skills, RoR2.UI,
// R2API.ContentManagement): one minimal type each, our own, so those lines compile.
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject { }
}

namespace RoR2.UI
{
    public class HUD : MonoBehaviour { }
}

namespace R2API.ContentManagement
{
    public static class R2APIContentManager { }
}
