/*
 * Holds flags and values the mod keeps between sessions, and saves or loads each of them through
 * LethalModDataLib by passing a key built from this instance and the field's name. Both methods
 * cover the same seven fields, in the same order.
 */
using LethalModDataLib.Features;
using LethalModDataLib.Helpers;

namespace TeltaRen;

public class ModData {
    public bool hasReroutedCompany;
    public bool hasReroutedMoonPair;

    public int currentQuotaRoll;
    public bool seedSetForQuota;

    public bool isOxydeOveride;
    /// <summary>
    /// Starts as an empty string rather than null.
    /// </summary>
    public string selectedRandomMoons = "";
    /// <summary>
    /// Starts at -1 until a value is assigned.
    /// </summary>
    public int lastRandomMoonsQuota = -1;

    /// <summary>
    /// Each key comes from nameof, so renaming a field changes the key it is saved under.
    /// </summary>
    public void ZMTSaveData() {
        SaveLoadHandler.SaveData(ModDataHelper.GetModDataKey(this, nameof(currentQuotaRoll)));
        SaveLoadHandler.SaveData(ModDataHelper.GetModDataKey(this, nameof(seedSetForQuota)));
        SaveLoadHandler.SaveData(ModDataHelper.GetModDataKey(this, nameof(hasReroutedCompany)));
        SaveLoadHandler.SaveData(ModDataHelper.GetModDataKey(this, nameof(hasReroutedMoonPair)));
        SaveLoadHandler.SaveData(ModDataHelper.GetModDataKey(this, nameof(isOxydeOveride)));
        SaveLoadHandler.SaveData(ModDataHelper.GetModDataKey(this, nameof(selectedRandomMoons)));
        SaveLoadHandler.SaveData(ModDataHelper.GetModDataKey(this, nameof(lastRandomMoonsQuota)));
    }

    /// <summary>
    /// Uses the same keys as ZMTSaveData, so a new field needs a line in both methods.
    /// </summary>
    public void ZMTLoadData() {
        SaveLoadHandler.LoadData(ModDataHelper.GetModDataKey(this, nameof(currentQuotaRoll)));
        SaveLoadHandler.LoadData(ModDataHelper.GetModDataKey(this, nameof(seedSetForQuota)));
        SaveLoadHandler.LoadData(ModDataHelper.GetModDataKey(this, nameof(hasReroutedCompany)));
        SaveLoadHandler.LoadData(ModDataHelper.GetModDataKey(this, nameof(hasReroutedMoonPair)));
        SaveLoadHandler.LoadData(ModDataHelper.GetModDataKey(this, nameof(isOxydeOveride)));
        SaveLoadHandler.LoadData(ModDataHelper.GetModDataKey(this, nameof(selectedRandomMoons)));
        SaveLoadHandler.LoadData(ModDataHelper.GetModDataKey(this, nameof(lastRandomMoonsQuota)));
    }
}
