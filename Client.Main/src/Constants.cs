/*
 * Holds the switches and numbers that the client reads at run time: the data location, update
 * rates, audio and a long row of rendering features. Every value is a plain mutable static, so any
 * code may change it at any moment and readers see the new value on their next read. Nothing here
 * checks ranges or keeps related switches in agreement.
 */
namespace Client.Main
{
    /// <summary>
    /// Process-wide options. Public static fields, not constants: the start and the stress harness
    /// set them (the harness by reflection, by field name).
    /// </summary>
    public static class Constants
    {
        /// <summary>The game's data folder; MU_DATA_PATH replaces it at start.</summary>
        public static string DataPath = Path.Combine(AppContext.BaseDirectory, "Data");

        /// <summary>
        /// The stress harness looks these fields up by name through reflection, so renaming one
        /// compiles cleanly but leaves the harness setting nothing.
        /// </summary>
        public static int ANIMATION_UPDATE_FPS = 60;
        public static int DYNAMIC_LIGHT_UPDATE_FPS = 30;

        public static bool BACKGROUND_MUSIC = true;
        public static float BACKGROUND_MUSIC_VOLUME = 0.5f;
        /// <summary>
        /// When false, SoundController.Play returns before loading or playing anything, while
        /// PreloadSoundAsync still loads and caches files.
        /// </summary>
        public static bool SOUND_EFFECTS = true;

        public static bool DISABLE_VSYNC = false;
        public static bool UNLIMITED_FPS = false;
        public static bool DRAW_GRASS = true;
        public static bool HIGH_QUALITY_TEXTURES = true;
        public static bool REMASTERED_TEXTURES = false;
        public static bool MSAA_ENABLED = false;
        public static bool OPTIMIZE_FOR_INTEGRATED_GPU = false;
        public static bool SMOOTH_PATH_CORNERS = true;
        public static float RENDER_SCALE = 1f;
        public static float FOV_SCALE = 1f;

        /// <summary>
        /// Each ENABLE_ switch is an independent field; the walker crowd switches, for example, are
        /// separate values, and any dependency between them is left to the code that reads them.
        /// </summary>
        public static bool ENABLE_ANIMATED_MAP_CROWD_INSTANCING = false;
        public static bool ENABLE_DEFERRED_ACTOR_MESH_DRAWS = false;
        public static bool ENABLE_DISTANCE_VERTEX_LIGHTING = true;
        public static bool ENABLE_DYNAMIC_LIGHTING_SHADER = true;
        public static bool ENABLE_DYNAMIC_LIGHTS = true;
        public static bool ENABLE_GPU_SKINNING = false;
        public static bool ENABLE_ITEM_MATERIAL_ANIMATION = true;
        public static bool ENABLE_ITEM_MATERIAL_SHADER = true;
        public static bool ENABLE_MONSTER_MATERIAL_SHADER = true;
        public static bool ENABLE_PLAYER_COMPOSITE = false;
        public static bool ENABLE_SHADOW_MAPPING = false;
        public static bool ENABLE_STATIC_MAP_TRANSPARENT_INSTANCING = false;
        public static bool ENABLE_TERRAIN_GPU_LIGHTING = false;
        public static bool ENABLE_WALKER_CROWD_CHILD_INSTANCING = false;
        public static bool ENABLE_WALKER_CROWD_INSTANCING = false;
        public static bool ENABLE_WALKER_CROWD_INSTANCING_WITH_CHILDREN = false;
        public static bool ENABLE_WALKER_CROWD_TRANSPARENT_INSTANCING = false;
        public static bool ENABLE_WEAPON_TRAIL = true;
    }
}
