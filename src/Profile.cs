/*
 * One of the three settings slots. Each slot binds its own section of the plug-in's config file:
 * the model, squad switch, name, movement, accessories and cape, plus a body colour for each of
 * the six models, so the squad keeps one colour per model. R, G and B are the colour entries of
 * the slot's current model. Safe and Clean sanitise values read from or typed into the config.
 */
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace VelriRix
{
    internal sealed class Profile
    {
        internal readonly ConfigEntry<bool> AllCompanions, Scout, Lamp, Glow, Hat, Cape, AutoRecall, FrontFormation;
        internal readonly ConfigEntry<float> Speed, FollowDistance, Size, CapeR, CapeG, CapeB;
        internal readonly ConfigEntry<string> Name;
        private readonly ConfigEntry<int> model;
        private readonly ConfigEntry<float>[] red, green, blue;

        internal Profile(ConfigFile config, int slot)
        {
            string section = "Profile" + (slot + 1);
            model = config.Bind(section, "Model", 0, "Companion model 0-5");
            AllCompanions = config.Bind(section, "AllCompanions", false, "Summon all six companions");
            Name = config.Bind(section, "Name", "", "Companion name; empty uses the model name");
            Speed = config.Bind(section, "FollowSpeed", 4f, "Follow speed 1-8");
            FollowDistance = config.Bind(section, "FollowDistance", 1.7f, "Follow distance 1-3");
            Size = config.Bind(section, "Size", 1f, "Body size 0.6-1.4");
            FrontFormation = config.Bind(section, "FollowInFront", false, "Follow in front of the player instead of behind");
            Lamp = config.Bind(section, "Flashlight", false, "Flashlight");
            Glow = config.Bind(section, "GlowingEyes", true, "Glowing eyes");
            Hat = config.Bind(section, "Antenna", false, "Antenna");
            Cape = config.Bind(section, "Cape", false, "Animated cape");
            CapeR = config.Bind(section, "CapeRed", .85f, "Cape red 0-1");
            CapeG = config.Bind(section, "CapeGreen", .08f, "Cape green 0-1");
            CapeB = config.Bind(section, "CapeBlue", .15f, "Cape blue 0-1");
            Scout = config.Bind(section, "Scout", false, "Nearby enemy warning");
            AutoRecall = config.Bind(section, "AutoRecall", true, "Recall when separated from the player");
            int count = CompanionCatalog.Names.Length;
            red = new ConfigEntry<float>[count]; green = new ConfigEntry<float>[count]; blue = new ConfigEntry<float>[count];
            for (int k = 0; k < count; k++)
            {
                string kind = ((CompanionKind)k).ToString(); Color color = CompanionCatalog.Colors[k];
                red[k] = config.Bind(section, kind + "Red", color.r, kind + " body red 0-1");
                green[k] = config.Bind(section, kind + "Green", color.g, kind + " body green 0-1");
                blue[k] = config.Bind(section, kind + "Blue", color.b, kind + " body blue 0-1");
            }
        }

        /// <summary>An out-of-range stored model reads as MiniSemibot, as CompanionCatalog.Kind does.</summary>
        internal CompanionKind Kind => CompanionCatalog.Kind(model.Value);
        internal ConfigEntry<float> R => red[(int)Kind];
        internal ConfigEntry<float> G => green[(int)Kind];
        internal ConfigEntry<float> B => blue[(int)Kind];
        internal void ChangeModel(int kind) { model.Value = (int)CompanionCatalog.Kind(kind); }

        /// <summary>The cleaned name, or the model's name when none is set.</summary>
        internal string Label
        {
            get { string name = Clean(Name.Value).Trim(); return name.Length > 0 ? name : CompanionCatalog.Names[(int)Kind]; }
        }

        internal Color ColorFor(CompanionKind kind)
        {
            int k = (int)kind; Color fallback = CompanionCatalog.Colors[k];
            return new Color(Safe(red[k].Value, fallback.r, 0f, 1f), Safe(green[k].Value, fallback.g, 0f, 1f), Safe(blue[k].Value, fallback.b, 0f, 1f));
        }

        internal Color CapeColor => new Color(Safe(CapeR.Value, .85f, 0f, 1f), Safe(CapeG.Value, .08f, 0f, 1f), Safe(CapeB.Value, .15f, 0f, 1f));

        /// <summary>A NaN or infinite value gives the fallback; any other is clamped into min..max.</summary>
        internal static float Safe(float value, float fallback, float min, float max)
            => float.IsNaN(value) || float.IsInfinity(value) ? fallback : Mathf.Clamp(value, min, max);

        /// <summary>
        /// Drops control characters and '|', which separates the fields of the synced state, and
        /// keeps at most 24 characters; spaces stay so a name can be typed word by word.
        /// </summary>
        internal static string Clean(string name)
        {
            string kept = new string((name ?? "").Where(c => c != '|' && !char.IsControl(c)).ToArray());
            return kept.Length > 24 ? kept.Substring(0, 24) : kept;
        }
    }
}
