using System;
using HarmonyLib;
using UnityEngine;

namespace Vittles
{
	/// <summary>
	/// The food scroll (the Nutrition &amp; Food Preservation Guide) is read with Vittles' rules: three of
	/// the game's five pages are kept, and Vittles' own pages, read from the assembly's resources, fill
	/// in the rest.
	/// </summary>
	internal static class FoodScroll
	{
		/// <summary>The scroll kind that marks the game's food scroll.</summary>
		private const int FoodManual = 4;

		/// <summary>
		/// Each -1 in Order takes the next name here, so there must be one name for every -1 (six).
		/// </summary>
		private static readonly string[] Pages = { "scroll_spoilage", "scroll_salting", "scroll_cooking",
			"scroll_coldmixes", "scroll_jars", "scroll_saltmeat" };

		/// <summary>Game page index for each reading page; -1 is the next of Vittles' own pages.</summary>
		private static readonly int[] Order = { 0, -1, 2, 3, -1, -1, -1, -1, -1 };

		/// <summary>
		/// One set of textures is shared by every food scroll. It is reused only while the game
		/// hands over the same page array it was built from.
		/// </summary>
		private static Texture[] _built;
		private static Texture[] _from;
		/// <summary>
		/// After one failure, no later scroll tries to read the pages again.
		/// </summary>
		private static bool _failed;
		private static bool _saidOdd;

		/// <summary>Read the game's food scroll with Vittles' pages, after the game has set up its own.</summary>
		internal static void Arm(Harmony h)
		{
			try
			{
				h.Patch(
					AccessTools.Method(typeof(ShipItemScroll), "OnLoad"),
					postfix: new HarmonyMethod(typeof(FoodScroll), nameof(AfterOnLoad)));
				VittlesPlugin.Log.LogInfo("Vittles: the food scroll (the Nutrition & Food Preservation Guide) carries "
					+ "Vittles' rules - " + Order.Length + " pages.");
			}
			catch (Exception error)
			{
				VittlesPlugin.Log.LogWarning("Vittles: the food scroll keeps the game's own pages - " + error.Message);
			}
		}

		/// <summary>ShipItemScroll.OnLoad, after the game: every food scroll in the world carries the
		/// game's kept pages plus Vittles' own.</summary>
		public static void AfterOnLoad(ShipItemScroll __instance, ref Texture[] ___pages, ref int ___pageCount,
			int ___currentPage, Renderer ___page)
		{
			try
			{
				// The rounded amount carries the scroll kind, so every other scroll keeps its own
				// pages.
				if (__instance == null || Mathf.RoundToInt(__instance.amount) != FoodManual || ___pages == null)
				{
					return;
				}
				Texture[] replacement = Build(___pages);
				if (replacement == null)
				{
					return;
				}
				___pages = replacement;
				// The count must follow the new length, or reading stops at the game's fifth page.
				___pageCount = replacement.Length;
				if (___page != null)
				{
					// The page on show is redrawn at once, clamped so that a current page past the
					// end shows the last page.
					___page.material.mainTexture =
						replacement[Mathf.Clamp(___currentPage, 0, replacement.Length - 1)];
				}
			}
			catch (Exception error)
			{
				VittlesPlugin.Log.LogWarning("Vittles (food scroll): " + error.Message);
			}
		}

		private static Texture[] Build(Texture[] game)
		{
			if (_built != null && _from == game)
			{
				return _built;
			}
			if (_failed)
			{
				return null;
			}
			// The game's scroll has five pages; any other count keeps its own.
			if (game.Length != 5)
			{
				if (!_saidOdd)
				{
					_saidOdd = true;
					VittlesPlugin.Log.LogWarning("Vittles: the game's food scroll has " + game.Length
						+ " pages, not 5 - it keeps its own.");
				}
				return null;
			}
			try
			{
				Texture[] pages = new Texture[Order.Length];
				int made = 0;
				for (int index = 0; index < Order.Length; index++)
				{
					if (Order[index] >= 0)
					{
						pages[index] = game[Order[index]];
					}
					else
					{
						Texture2D page = Load(Pages[made++]);
						if (page == null)
						{
							// Any missing page drops the whole set; a scroll never gets a partial
							// mix.
							_failed = true;
							VittlesPlugin.Log.LogWarning("Vittles: a food scroll page could not be read - the scroll keeps the game's own pages.");
							return null;
						}
						pages[index] = page;
					}
				}
				_built = pages;
				_from = game;
				return _built;
			}
			catch (Exception error)
			{
				_failed = true;
				VittlesPlugin.Log.LogWarning("Vittles: the food scroll's pages - " + error.Message);
				return null;
			}
		}

		private static Texture2D Load(string name)
		{
			using (var stream = typeof(FoodScroll).Assembly.GetManifestResourceStream("Vittles." + name + ".png"))
			{
				if (stream == null)
				{
					return null;
				}
				using (var ms = new System.IO.MemoryStream())
				{
					stream.CopyTo(ms);
					// The 2x2 size is a placeholder that LoadImage replaces with the image's own
					// size.
					var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = name + " (Vittles)" };
					if (!ImageConversion.LoadImage(texture, ms.ToArray(), false))
					{
						return null;
					}
					texture.wrapMode = TextureWrapMode.Clamp;
					texture.anisoLevel = 4;
					// Compression is optional; if it fails, the page stays uncompressed.
					try { texture.Compress(true); } catch (Exception) { }
					// This must come last: it drops the readable copy that Compress needs.
					texture.Apply(false, true);
					return texture;
				}
			}
		}
	}
}
