/*
 * A named avatar look that bundles six colours, a hair style, a headwear style and four clothing
 * toggles.
 */
namespace WeedGame.Avatar
{
    public struct AvatarPreset
    {
        public string name;
        public UnityEngine.Color skin, top, bottom, accent, shoes, hairColor;
        public HairStyle hair;
        public HeadwearStyle headwear;
        public bool shades, longSleeves, shorts, hood;
    }
}
