using UnityEngine;

namespace Jalrorix
{
    // Skill and buff icons. The art is missing: each is a blank placeholder.
    public static class Icons
    {
        private static Sprite blank;

        private static Sprite Blank => blank ? blank : (blank = Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f)));

        public static Sprite Slashes() => Blank;
        public static Sprite Shockwave() => Blank;
        public static Sprite Fireball() => Blank;
        public static Sprite Dash() => Blank;
    }
}
