using UnityEngine;

namespace MiyabiMercenary
{
    // her portrait for the body's portrait icon, from the asset folder
    internal static class MiyabiUI
    {
        internal static Texture2D Portrait => MiyabiAssets.Texture("miyabi_portrait.png");
    }
}
