/*
 * Serializable records for a strain's effect when smoked, its bud look, and an amount of one
 * strain held in grams. Both StrainEffect and WeedStack refer to a strain by its string strainId.
 */
namespace WeedGame.Economy
{
    /// <summary>
    /// System.Serializable lets Unity's serializer save this struct and show it in inspector
    /// fields.
    /// </summary>
    [System.Serializable]
    public struct StrainEffect
    {
        public string strainId;
        public string kind;
        public string description;
        public float highDuration;
        public float fovBoost;
        public float speedMultiplier;
        public UnityEngine.Color tintColor;
        public int pricePerPurchase;
        public int unlockAtEarned;
        public bool rare;
    }

    [System.Serializable]
    public struct StrainLook
    {
        public UnityEngine.Color calyx;
        public UnityEngine.Color calyxTip;
        public UnityEngine.Color leaf;
        public UnityEngine.Color pistil;
        public float frost;
        public float density;
        public float length;
    }

    [System.Serializable]
    public struct WeedStack
    {
        /// <summary>
        /// Holds the strain id this amount belongs to, the same key used by StrainEffect.strainId.
        /// </summary>
        public string strainId;
        public float grams;
    }
}
