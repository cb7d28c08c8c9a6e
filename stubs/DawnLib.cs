// Stand-in for DawnLib (namespaces Dawn and Dusk): the purchase state of moons that are unlocked as the game goes on.
using System.Collections.Generic;

namespace Dawn
{
    public class DawnPurchaseInfo
    {
        public object PurchasePredicate { get; set; }
    }

    public class DawnMoonInfo
    {
        public DawnPurchaseInfo DawnPurchaseInfo { get; } = new DawnPurchaseInfo();
    }

    public static class DawnMoons
    {
        /// <summary>Host side: the levels the library knows.</summary>
        public static Dictionary<SelectableLevel, DawnMoonInfo> Known { get; } = new Dictionary<SelectableLevel, DawnMoonInfo>();

        public static DawnMoonInfo GetDawnInfo(this SelectableLevel level)
        {
            return Known.TryGetValue(level, out DawnMoonInfo info) ? info : null;
        }
    }
}

namespace Dusk
{
    public class ProgressiveStates
    {
        public bool IsUnlocked { get; internal set; }
        public bool IsHidden { get; internal set; }
    }

    public class ProgressivePredicate
    {
        public ProgressivePredicate(bool isUnlocked, bool isHidden)
        {
            SetFromServer(isUnlocked, isHidden);
        }

        public ProgressiveStates ProgressiveStates { get; } = new ProgressiveStates();

        private void SetFromServer(bool isUnlocked, bool isHidden)
        {
            ProgressiveStates.IsUnlocked = isUnlocked;
            ProgressiveStates.IsHidden = isHidden;
        }
    }
}
