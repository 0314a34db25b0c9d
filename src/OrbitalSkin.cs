/*
 * Loads the mod's UI textures from the game database and builds a set of GUIStyles derived from
 * the current GUI.skin. Because GUI.skin is read, the constructor has to run during an OnGUI call.
 * Any texture may come back null. Background and Icon check for that and fall back to plain boxes
 * or text labels. The two static colours are shared accents for the rest of the UI.
 */
using UnityEngine;

namespace KerbalTractorBeam
{
    internal sealed class OrbitalSkin
    {
        /// <summary>
        /// Loaded once in the constructor and never reassigned; any of them can be null if the
        /// texture is absent, so drawing code must check before use.
        /// </summary>
        internal readonly Texture2D Panel, Settings, Wave, Toolbar, Reticle, Gear, Close;
        internal readonly GUIStyle Label, Title, Muted, Center;
        internal readonly GUIStyle Button, Active, Small, Field;
        internal readonly GUIStyle Track, Thumb;
        /// <summary>
        /// Nine-slice style for the tall settings window: 14 px side and bottom borders and a 30 px
        /// top border stay unscaled while the middle stretches.
        /// </summary>
        readonly GUIStyle settingsBackground;
        /// <summary>
        /// Looks up the texture under the mod's UI folder by name alone, without an extension, and
        /// switches it to bilinear filtering so scaled panels stay smooth.
        /// </summary>
        static Texture2D Load(string name)
        {
            Texture2D image = GameDatabase.Instance.GetTexture("KerbalTractorBeam/UI/" + name, false);
            // The null check lets a missing texture pass through silently; callers decide how to
            // degrade.
            if (image != null) image.filterMode = FilterMode.Bilinear;
            return image;
        }
        internal OrbitalSkin()
        {
            Panel = Load("panel");
            Settings = Load("settings");
            settingsBackground = new GUIStyle
            {
                border = new RectOffset(14, 14, 30, 14)
            };
            settingsBackground.normal.background = Settings;
            Wave = Load("wave");
            Toolbar = Load("toolbar");
            Reticle = Load("reticle");
            Gear = Load("gear");
            Close = Load("close");
            // Repeat wrapping lets the wave texture be tiled or scrolled by UV offset instead of
            // clamping at its edge.
            if (Wave != null) Wave.wrapMode = TextureWrapMode.Repeat;

            // Base text style; Title, Muted and Center copy it, so its colour, zero padding and
            // clipping carry over to all three.
            Label = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14, alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(0, 0, 0, 0), wordWrap = false,
                clipping = TextClipping.Clip, richText = false
            };
            Label.normal.textColor = new Color(0.85f, 0.89f, 0.94f);
            Title = new GUIStyle(Label) { fontSize = 12, fontStyle = FontStyle.Bold };
            Muted = new GUIStyle(Label) { fontSize = 12 };
            Muted.normal.textColor = new Color(0.70f, 0.77f, 0.86f);
            Center = new GUIStyle(Label) { alignment = TextAnchor.MiddleCenter };

            Button = new GUIStyle(GUI.skin.button)
            {
                fontSize = 14, alignment = TextAnchor.MiddleCenter,
                border = new RectOffset(12, 12, 8, 8), padding = new RectOffset(4, 4, 0, 0),
                margin = new RectOffset(0, 0, 0, 0), fixedHeight = 0, fixedWidth = 0
            };
            Button.normal.background = Load("tab");
            Button.hover.background = Load("tab_hover");
            Button.active.background = Load("tab_pressed");
            Button.normal.textColor = Button.hover.textColor = Button.active.textColor =
                new Color(0.91f, 0.94f, 0.98f);

            // Copies Button and overrides only normal and hover, so a selected tab still shows the
            // shared pressed texture while held.
            Active = new GUIStyle(Button);
            Active.normal.background = Active.hover.background = Load("tab_on");
            Active.normal.textColor = Active.hover.textColor = new Color(1f, 0.65f, 0.81f);

            Small = new GUIStyle(Button)
            {
                border = new RectOffset(6, 6, 6, 6),
                fontSize = 14
            };
            Small.normal.background = Small.hover.background = Load("small");

            Field = new GUIStyle(GUI.skin.textField)
            {
                fontSize = 14, padding = new RectOffset(8, 8, 4, 4),
                border = new RectOffset(6, 6, 6, 6)
            };
            Field.normal.background = Field.focused.background = Load("small");
            // Text colour is copied from Label, so field text matches labels in both idle and
            // focused states.
            Field.focused.textColor = Field.normal.textColor = Label.normal.textColor;
            Track = new GUIStyle(GUI.skin.horizontalSlider)
            {
                border = new RectOffset(5, 5, 3, 3), fixedHeight = 8,
                padding = new RectOffset(0, 0, 0, 0),
                margin = new RectOffset(0, 0, 0, 0)
            };
            Track.normal.background = Load("track");
            // The vertical overflow of 5 px lets the 18 px thumb draw beyond the 8 px track height
            // without enlarging the slider's layout rect.
            Thumb = new GUIStyle(GUI.skin.horizontalSliderThumb)
            {
                fixedWidth = 18f, fixedHeight = 18f,
                border = new RectOffset(0, 0, 0, 0),
                overflow = new RectOffset(0, 0, 5, 5)
            };
            Thumb.normal.background = Thumb.hover.background =
                Thumb.active.background = Load("thumb");
        }
        /// <summary>
        /// Chooses a backdrop by height. For example, a 120 px tall window with the settings
        /// texture loaded gets the bordered nine-slice box, while an 80 px window (or exactly 106)
        /// gets the stretched panel. If the needed texture is missing, it falls through to the
        /// panel or a default box.
        /// </summary>
        internal void Background(float width, float height)
        {
            if (height > 106f && Settings != null)
                GUI.Box(new Rect(0f, 0f, width, height), "", settingsBackground);
            else if (Panel != null) GUI.DrawTexture(new Rect(0f, 0f, width, height), Panel,
                ScaleMode.StretchToFill, true);
            else GUI.Box(new Rect(0f, 0f, width, height), "");
        }
        /// <summary>
        /// Draws a small button and, when an icon exists, paints it on top with a 4 px inset on
        /// each side; a 24×24 rect yields a 16×16 icon. Without an icon the fallback text is shown
        /// instead, and the tooltip is kept either way.
        /// </summary>
        internal bool Icon(Rect rect, Texture2D icon, string fallback, string tooltip)
        {
            bool pressed = GUI.Button(rect, new GUIContent(icon == null ? fallback : "", tooltip), Small);
            if (icon != null) GUI.DrawTexture(new Rect(rect.x + 4, rect.y + 4, rect.width - 8, rect.height - 8), icon);
            return pressed;
        }
        internal static readonly Color Pink = new Color(1f, 0.40f, 0.65f);
        internal static readonly Color Blue = new Color(0.25f, 0.72f, 1f);
    }
}
