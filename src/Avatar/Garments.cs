/*
 * Lists the style choices for avatar clothing, hands, hair, headwear, glasses and neckwear. Each
 * choice is an int-backed enum that starts at 0.
 */
namespace WeedGame.Avatar
{
    public enum OutfitPattern : int
    {
        /// <summary>
        /// Only Solid sets a value, so the rest count up by one, from Stripes at 1 to Checker at 8.
        /// Inserting a name in the middle renumbers every entry after it.
        /// </summary>
        Solid = 0, Stripes, TieDye, Hawaiian, Camo, Plaid, Galaxy, Gradient, Checker
    }

    public enum HandPose : int { Relaxed = 0, HoldJoint, Pinch, Grip, Flat, Claw }

    public enum HairStyle : int
    {
        Bald = 0, Buzz, Short, Long, Bun, Afro, Ponytail, Dreads, Mohawk, Bob
    }

    public enum HeadwearStyle : int
    {
        /// <summary>
        /// None is 0, so a default HeadwearStyle means no headwear.
        /// </summary>
        None = 0, Beanie, Cap, Bucket, Cowboy, Sombrero, TopHat, Crown, Wizard,
        Headband, Headphones, LeafCrown, Tam
    }

    public enum GlassesStyle : int
    {
        None = 0, Shades, Round, Aviator, Heart, Pixel, ThreeD, Star
    }

    public enum NeckStyle : int
    {
        None = 0, Chain, Bandana, Scarf, Lei, Bowtie, Pendant
    }
}
