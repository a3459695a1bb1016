/*
 * The maker's shared texture look, compiled into each plug-in that uses it. A plug-in hands every
 * picture and material it generates to Sig / SigMat with a key that names what it is; the first
 * one given for a key is kept and handed back for that key from then on, so a look is made once
 * and shared by everything that asks for it under the same key.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace AlsatraShared
{
    public static class TextureLook
    {
        // What Bind hands to Start. The look has no settings of its own yet, so there is nothing
        // to bind; the type keeps the two calls the same shape for every plug-in.
        public sealed class Settings
        {
        }

        private static readonly Dictionary<string, Texture2D> _textures = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Material> _materials = new Dictionary<string, Material>();
        private static Action<string> _log;
        private static bool _verbose;

        public static Settings Bind(ConfigFile config)
        {
            return new Settings();
        }

        public static void Start(Settings settings, GameObject host, Action<string> log, string modName, bool verbose)
        {
            _log = log;
            _verbose = verbose;
            Say("texture look started for " + modName + ".");
        }

        // The picture to use for this key: the first one given for it, while it lives.
        public static Texture2D Sig(this Texture2D t, string key)
        {
            if (t == null || key == null) return t;
            // A destroyed picture compares equal to null, so its key takes the new one.
            if (_textures.TryGetValue(key, out Texture2D kept) && kept != null) return kept;
            _textures[key] = t;
            if (_verbose) Say("picture '" + key + "' kept.");
            return t;
        }

        // The material to use for this key, kept the same way as the pictures.
        public static Material SigMat(Material m, string key)
        {
            if (m == null || key == null) return m;
            if (_materials.TryGetValue(key, out Material kept) && kept != null) return kept;
            _materials[key] = m;
            if (_verbose) Say("material '" + key + "' kept.");
            return m;
        }

        private static void Say(string text)
        {
            // The log belongs to the plug-in; a failing one must not stop a picture being made.
            try { if (_log != null) _log(text); } catch (Exception) { }
        }
    }
}
