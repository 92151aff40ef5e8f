/*
 * Binds the spire's protection distances and night-atmosphere settings and copies their current
 * values into SpireRules.Protection and the static Night properties. Apply runs once from the
 * constructor and again on each SettingChanged event. Each run invalidates the SpawnProtection and
 * SpireAtmosphere caches so they pick up the new values. Dispose unhooks the handler and restores
 * the protection defaults.
 */
using BepInEx.Configuration;
using Jotunn.Extensions;

namespace ValdeLin.BoneSpire
{
    internal sealed class SpireConfig : System.IDisposable
    {
        private readonly ConfigFile file;
        /// <summary>
        /// The five protection distances and the night radius all go through Bind, so each gets the
        /// meters note and a Distance validator whose fallback is its own default.
        /// </summary>
        private readonly ConfigEntry<float> greaterMin, greaterMax, lesserMin, lesserMax, link, radius;
        private readonly ConfigEntry<bool> enabled;
        private readonly ConfigEntry<string> preset;

        /// <summary>
        /// These are static, so the last applied values can be read without this instance; the
        /// initializers hold until the constructor's first Apply.
        /// </summary>
        internal static bool NightEnabled { get; private set; }
        internal static float NightRadius { get; private set; } = 40f;
        internal static string NightPreset { get; private set; } = "Darklands_dark";

        internal SpireConfig(ConfigFile config)
        {
            file = config;
            greaterMin = Bind("Protection", "Greater minimum radius", 10f, "Protection of an empty Greater.");
            greaterMax = Bind("Protection", "Greater maximum radius", 100f, "Protection of a full Greater before Lesser contributions.");
            lesserMin = Bind("Protection", "Lesser minimum contribution", 0f, "Contribution of an empty linked Lesser.");
            lesserMax = Bind("Protection", "Lesser maximum contribution", 5f, "Contribution of a full linked Lesser.");
            link = Bind("Protection", "Lesser linking distance", 100f, "Horizontal linking distance from each Greater.");
            enabled = config.BindConfig("Atmosphere", "EnableNightAtmosphere", true, "Show the local nighttime environment near Greater Spires.");
            radius = Bind("Atmosphere", "NightAtmosphereRadius", 40f, "Horizontal range of the night environment.");
            preset = config.BindConfig("Atmosphere", "NightAtmospherePreset", "Darklands_dark", "Name of a Valheim environment.");
            // ConfigFile raises SettingChanged for any entry in the file, so a change to an
            // unrelated entry also reruns Apply.
            file.SettingChanged += Changed;
            Apply();
        }

        private ConfigEntry<float> Bind(string section, string key, float value, string help) =>
            file.BindConfig(section, key, value, help + " Distance in meters.", acceptableValues: new Distance(value));

        private void Changed(object sender, SettingChangedEventArgs args) => Apply();

        private void Apply()
        {
            SpireRules.Protection = new ProtectionValues(
                greaterMin.Value,
                greaterMax.Value,
                lesserMin.Value,
                lesserMax.Value,
                link.Value);
            NightEnabled = enabled.Value;
            NightRadius = radius.Value;
            // A blank or whitespace-only preset falls back to Darklands_dark, and any other name
            // is trimmed, so " Foo " becomes "Foo".
            NightPreset = string.IsNullOrWhiteSpace(preset.Value) ? "Darklands_dark" : preset.Value.Trim();
            SpawnProtection.Invalidate();
            SpireAtmosphere.Invalidate();
        }

        public void Dispose()
        {
            file.SettingChanged -= Changed;
            // These match the defaults bound in the constructor, so protection reverts to stock
            // values once this config is gone.
            SpireRules.Protection = new ProtectionValues(10f, 100f, 0f, 5f, 100f);
            NightEnabled = false;
            SpawnProtection.Invalidate();
        }

        private sealed class Distance : AcceptableValueBase
        {
            private readonly float fallback;

            public Distance(float fallback) : base(typeof(float)) => this.fallback = fallback;

            public override object Clamp(object value) => ProtectionValues.Distance((float)value, fallback);
            /// <summary>
            /// NaN fails the &gt;= test and infinities are rejected explicitly, so only finite
            /// values of zero or more count as valid.
            /// </summary>
            public override bool IsValid(object value) => value is float number && number >= 0f && !float.IsInfinity(number);
            public override string ToDescriptionString() => "# Enter a finite, nonnegative distance.";
        }
    }
}
