/*
 * Glyph strings, each a single character from the Unicode Private Use Area. Such a character shows
 * as an icon only when the text using it is drawn in a font that defines that code point. Callers
 * read the fields by name, so changing a value changes the glyph everywhere that field is used.
 */
namespace dalviNo.Common
{
    public static class Icons
    {
        /// <summary>
        /// First group, with plain descriptive names. Like the later fields, these are static
        /// readonly rather than const, so they cannot be used as attribute arguments or switch case
        /// labels.
        /// </summary>
        public static readonly string Download = "\uf019";
        public static readonly string ExclamationCircle = "\uf06a";
        public static readonly string InfoCircle = "\uf05a";
        public static readonly string QuestionCircle = "\uf059";
        public static readonly string Spinner = "\uf110";
        public static readonly string TimesCircle = "\uf057";
        public static readonly string User = "\uf007";

        /// <summary>
        /// Set apart by a blank line only; the grouping has no effect on the code.
        /// </summary>
        public static readonly string Archive = "\uf187";

        /// <summary>
        /// Remaining fields keep their prefixed names exactly as they stand, so any lookup by name,
        /// such as a binding to a static field, must match the spelling used here.
        /// </summary>
        public static readonly string icon_v3_close = "\uea22";
        public static readonly string icon_v3_search = "\ue9d3";
        public static readonly string icon_mmt_add = "\ue9e7";
        public static readonly string icon_v3_settings = "\uea48";
        public static readonly string icon_v3_arrow_down = "\uea5e";
        public static readonly string icon_v3_arrow_up = "\uea62";
        public static readonly string icon_v3_plus = "\uea74";
        public static readonly string icon_v3_star_filled = "\uea79";
        public static readonly string icon_v3_star_outlined = "\uea7a";
        public static readonly string icon_v3_arrow_left = "\uea5f";
        public static readonly string icon_v3_arrow_right_large = "\uea61";
        public static readonly string icon_v3_locked = "\uea30";
        public static readonly string icon_v3_logout = "\uea31";
        public static readonly string icon_v2_chromecast = "\ue9e1";
        public static readonly string icon_advanced_l = "\ue75a";
        public static readonly string icon_v3_paragraph = "\uea71";
        public static readonly string icon_v3_info_symbol = "\uea6e";
        public static readonly string icon_question = "\ue6b7";
        public static readonly string icon_mmt_edit = "\ue9f3";
        public static readonly string icon_v3_trash = "\uea50";
        public static readonly string icon_v3_speaker_tracking = "\uea82";
        public static readonly string icon_v2_speaker_up = "\ue9d5";
        public static readonly string icon_screen = "\ue692";
        public static readonly string icon_iris_l = "\ue791";
        public static readonly string icon_v3_control = "\uea65";
        public static readonly string icon_v3_stream = "\uea4e";
        public static readonly string icon_v3_webconference = "\uea7c";
        public static readonly string icon_v3_end_video = "\uea68";
        public static readonly string icon_v3_share_screen = "\uea49";
        public static readonly string icon_v3_share_screen_not_shared = "\uea47";
        public static readonly string icon_v2_melnotro = "\ue985";
        public static readonly string icon_v3_play = "\uea73";
        public static readonly string icon_clock = "\ue66f";
        public static readonly string icon_v3_copy = "\uea66";
        public static readonly string icon_v3_share = "\uea77";
        public static readonly string icon_v3_record = "\uea44";
        public static readonly string icon_v3_whiteboard = "\uea57";
        public static readonly string icon_v2_eraser = "\ue99a";
        public static readonly string icon_circle_active = "\ue615";
        public static readonly string icon_v3_cc = "\ue713";
        public static readonly string icon_v3_snapshot = "\uea4a";
        public static readonly string icon_arrow_down_small = "\uea15";
        public static readonly string icon_arrow_up_small = "\uea19";
        public static readonly string icon_v3_pause = "\uea40";
        public static readonly string icon_v3_stop = "\uea4b";
        public static readonly string icon_preview_l = "\ue7b1";
        public static readonly string icon_v3_change_view = "\uea83";
        public static readonly string icon_v3_home = "\uea6d";
        public static readonly string icon_v3_minimize = "\uea5b";
        public static readonly string icon_zoom_in = "\ue61d";
        public static readonly string icon_zoom_out = "\ue601";
        public static readonly string icon_v2_mic = "\ue9dc";
        public static readonly string icon_v3_mute_mic = "\uea35";
        public static readonly string icon_v3_mute_speaker = "\uea36";
        public static readonly string icon_v2_volume = "\ue9d7";
        public static readonly string icon_v2_focuscopy = "\ue9c3";
        public static readonly string icon_v3_auto_frame = "\uea84";
        public static readonly string icon_v3_speaker_down = "\uea81";
        /// <summary>
        /// When adding an entry, check that its code point is not already used by another field, or
        /// two names will draw the same glyph.
        /// </summary>
        public static readonly string icon_v3_arrow_right = "\uea18";
    }
}
