using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace Vittles
{
	/// <summary>
	/// A wooden coop with three hens in it for the cook. Hens need feed; fed hens lay an egg a day
	/// each, up to a dozen in the straw. Hold a bowl of oatmeal, a pile of peas or sea biscuit over
	/// the coop to feed them; an empty hand on it takes an egg. Flocks are kept in the save's mod data.
	/// </summary>
	internal static class Hens
	{
		internal static GameObject Template;

		private const int HenCount = 3;
		private const int MaxEggs = 12;       // what the straw holds
		/// <summary>
		/// Feeding is refused once fewer than one portion of room is left, so at most nine are put
		/// by.
		/// </summary>
		private const int MaxPortions = 9;
		/// <summary>
		/// One portion keeps a hen fed for three days.
		/// </summary>
		private const float EatsEvery = 3f;
		private const string Key = "Vittles.hens";

		private const int PeasKind = 5;
		private const int SeaBiscuitKind = 7;
		private const int EggKind = VFoods.Egg;

		private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
		/// <summary>
		/// Flocks are keyed by the coop's save id. Id 0 is never stored.
		/// </summary>
		private static readonly Dictionary<int, Flock> _flocks = new Dictionary<int, Flock>();
		/// <summary>
		/// This frame mark is shared by the button press and the hatch, so one press never yields
		/// two eggs.
		/// </summary>
		private static int _eggFrame = -1;

		internal class Flock
		{
			public float portions;
			public float eggs;
			/// <summary>
			/// A negative value means unset; Live starts it at the current day.
			/// </summary>
			public float lastDay = -1f;
			public float[] fedUntil = new float[HenCount];
		}

		/// <summary>Feeding by a click on the coop, use of a held bowl or food on it, and taking an egg
		/// with an empty hand.</summary>
		internal static void Arm(Harmony h)
		{
			var click = AccessTools.Method(typeof(ShipItem), nameof(ShipItem.OnItemClick));
			if (click != null)
			{
				h.Patch(click,
					prefix: new HarmonyMethod(typeof(Hens), nameof(BeforeClick)) { priority = Priority.First });
			}
			foreach (var type in new[] { typeof(ShipItemBottle), typeof(ShipItemFood) })
			{
				var allow = AccessTools.Method(type, "AllowOnItemClick");
				if (allow != null)
				{
					h.Patch(allow, postfix: new HarmonyMethod(typeof(Hens), nameof(AfterAllow)));
				}
			}
			// Taking an egg off a coop the cook has already bought happens in hand.
			var press = AccessTools.Method(typeof(GoPointer), nameof(GoPointer.MainButtonDown));
			if (press != null)
			{
				h.Patch(press, postfix: new HarmonyMethod(typeof(Hens), nameof(AfterMainButtonDown))
					{ priority = Priority.High });
			}
		}

		/// <summary>The coop the cook buys: a piece of the game's furniture, stripped, reskinned, named.</summary>
		internal static GameObject Build(PrefabsDirectory dir, Transform holder)
		{
			// Any big plain piece of the game's furniture with a mesh is the body; a crate or box is
			// preferred, then a chest, then a table.
			GameObject body = null;
			int most = -1;
			// Only exact ShipItem pieces qualify, not subclasses, and they must be big and carry
			// no Good.
			for (int index = 0; index < dir.directory.Length && index < VittlesPlugin.MAX_ITEMS; index++)
			{
				var candidate = dir.directory[index];
				var item = candidate != null ? candidate.GetComponent<ShipItem>() : null;
				if (item == null || item.GetType() != typeof(ShipItem) || !item.big)
				{
					continue;
				}
				if (candidate.GetComponent<Good>() != null)
				{
					continue;
				}
				if (candidate.GetComponent<MeshFilter>() == null || candidate.GetComponent<MeshRenderer>() == null)
				{
					continue;
				}
				string lower = candidate.name.ToLowerInvariant();
				int taste = lower.Contains("crate") ? 3
					: lower.Contains("box") ? 3
					: lower.Contains("chest") ? 2
					: lower.Contains("table") ? 1 : 0;
				// Crate or box scores 3, chest 2, table 1, anything else 0. The comparison is
				// strict, so the first piece of the best score wins. A 0-score piece still serves
				// when nothing better exists.
				if (taste > most)
				{
					most = taste;
					body = candidate;
				}
			}
			if (body == null)
			{
				VittlesPlugin.Log.LogError("Vittles: no big piece of the game's furniture to make the coop from.");
				return null;
			}
			var go = UnityEngine.Object.Instantiate(body, holder, false);
			go.name = "chicken coop";
			go.SetActive(true);
			VittlesPlugin.StripForeign(go);
			int stripped = VittlesPlugin.StripChildColliders(go);
			var ship = go.GetComponent<ShipItem>();
			ship.name = "chicken coop";
			ship.value = 180;
			ship.allowPlacingItems = false;
			var mesh = VittlesPlugin.MeshOf("coop");
			if (mesh != null)
			{
				var meshFilter = go.GetComponent<MeshFilter>();
				meshFilter.sharedMesh = mesh;
				go.GetComponent<MeshRenderer>().sharedMaterials = new[] { VittlesPlugin.WoodPaint() };
				// The original model's child parts are hidden so only the coop mesh shows.
				foreach (var part in go.GetComponentsInChildren<Renderer>(true))
				{
					if (part != null && part.gameObject != go)
					{
						part.enabled = false;
					}
				}
				VittlesPlugin.OneBox(go, mesh);
				// The straw inside.
				var straw = VittlesPlugin.MeshOf("coop_straw");
				var inside = new GameObject("coop inside");
				inside.layer = go.layer;
				inside.transform.SetParent(go.transform, false);
				inside.transform.localPosition = Vector3.zero;
				if (straw != null)
				{
					Child(inside.transform, "straw", straw, VittlesPlugin.StrawPaint(),
						VittlesPlugin.OffsetOf("coop_straw") - VittlesPlugin.OffsetOf("coop"));
				}
			}
			var coop = go.AddComponent<CoopItem>();
			var bounds = go.GetComponent<MeshFilter>().sharedMesh != null
				? go.GetComponent<MeshFilter>().sharedMesh.bounds : new Bounds(Vector3.up * 0.22f, new Vector3(0.8f, 0.45f, 0.45f));
			// The hatch is an unseen trigger panel just above the coop's top.
			var hatch = new GameObject("egg hatch") { layer = go.layer };
			hatch.transform.SetParent(go.transform, false);
			// The hatch sits 1.2 cm above the top and covers 70% of the footprint, 2 cm thick. The
			// fallback bounds are used when the mesh is missing.
			hatch.transform.localPosition = new Vector3(bounds.center.x, bounds.max.y + 0.012f, bounds.center.z);
			hatch.AddComponent<MeshFilter>();
			var painted = hatch.AddComponent<MeshRenderer>();
			painted.enabled = false;
			var unseen = VittlesPlugin.UnseenPaint();
			if (unseen != null)
			{
				painted.sharedMaterial = unseen;
			}
			var panel = hatch.AddComponent<BoxCollider>();
			panel.isTrigger = true;
			panel.size = new Vector3(bounds.size.x * 0.7f, 0.02f, bounds.size.z * 0.7f);
			hatch.AddComponent<CoopHatch>().description = "chicken coop - eggs";
			go.GetComponent<SaveablePrefab>().prefabIndex = VittlesPlugin.CoopIndex;
			VittlesPlugin.Log.LogInfo($"Vittles: the chicken coop is built from the game's '{body.name}' "
				+ $"({(mesh != null ? "our coop" : "ITS OWN LOOK")}); {stripped} inherited collider(s) taken off.");
			return go;
		}

		/// <summary>A parented, unshadowed part of the model: the straw inside the coop.</summary>
		internal static GameObject Child(Transform parent, string name, Mesh m, Material mat, Vector3 at)
		{
			var go = new GameObject(name) { layer = parent.gameObject.layer };
			go.transform.SetParent(parent, false);
			go.transform.localPosition = at;
			go.AddComponent<MeshFilter>().sharedMesh = m;
			go.AddComponent<MeshRenderer>().sharedMaterial = mat;
			return go;
		}

		private static int IdOf(Component c)
		{
			var save = c != null ? c.GetComponent<SaveablePrefab>() : null;
			return save != null ? save.instanceId : 0;
		}

		internal static float Day()
		{
			// Whole days plus the hour as a fraction: day 12 at hour 18 gives 12.75. If the game
			// state cannot be read, the day is 0.
			try { return GameState.day + Sun.sun.globalTime / 24f; }
			catch (Exception) { return 0f; }
		}

		internal static Flock Of(Component coop)
		{
			int id = IdOf(coop);
			if (_flocks.TryGetValue(id, out var flock))
			{
				return flock;
			}
			// A new flock starts with every hen fed for one day. A coop with id 0 gets a fresh
			// flock on each call, so nothing it eats or lays is kept.
			flock = new Flock { lastDay = Day() };
			for (int hen = 0; hen < HenCount; hen++)
			{
				flock.fedUntil[hen] = Day() + 1f; // they arrive fed
			}
			if (id != 0)
			{
				_flocks[id] = flock;
			}
			return flock;
		}

		/// <summary>Bring a flock forward to today, at most 60 days at a time.</summary>
		private static void Live(Flock f)
		{
			float now = Day();
			if (f.lastDay < 0f)
			{
				f.lastDay = now;
			}
			// Only whole days pass. With lastDay 10.4 and now 13.1, two days run and lastDay
			// becomes 12.4. Past 60 days, the rest run on later calls.
			int days = Mathf.Min(60, Mathf.FloorToInt(now - f.lastDay));
			for (int day = 1; day <= days; day++)
			{
				float seen = f.lastDay + day;
				for (int hen = 0; hen < HenCount; hen++)
				{
					// Eating comes before laying, so a hen that eats on a day also lays that day.
					if (f.fedUntil[hen] < seen && f.portions >= 1f) // eating spends only the feed put by
					{
						f.portions -= 1f;
						f.fedUntil[hen] = seen + EatsEvery;
					}
					// The cap is checked per egg, so the straw never goes past twelve.
					if (f.fedUntil[hen] >= seen && f.eggs < MaxEggs) // only fed hens lay
					{
						f.eggs += 1f;
					}
				}
			}
			if (days > 0)
			{
				f.lastDay += days;
			}
		}

		/// <summary>Brings every sold coop's flock forward and refreshes its description.</summary>
		internal static void Tick()
		{
			foreach (var coop in UnityEngine.Object.FindObjectsOfType<CoopItem>())
			{
				var item = coop != null ? coop.GetComponent<ShipItem>() : null;
				if (item == null || !item.sold)
				{
					continue;
				}
				var flock = Of(coop);
				float before = flock.eggs;
				Live(flock);
				// The look text is redone only when eggs changed; the description is refreshed
				// every tick.
				if (flock.eggs != before)
				{
					item.UpdateLookText();
				}
				coop.Describe();
			}
		}

		private static int Fed(Flock f)
		{
			int fed = 0;
			float now = Day();
			for (int hen = 0; hen < HenCount; hen++)
			{
				if (f.fedUntil[hen] >= now)
				{
					fed++;
				}
			}
			return fed;
		}

		/// <summary>Lets a held bowl or food be used on a coop.</summary>
		public static void AfterAllow(GoPointerButton lookedAtButton, ref bool __result)
		{
			try
			{
				if (!__result && lookedAtButton != null
					&& lookedAtButton.GetComponent<CoopItem>() != null)
				{
					__result = true;
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>Feed the hens from a bowl of oatmeal, a pile of peas or sea biscuit held over a sold coop.
		/// Anything that is not a coop goes on to the game's own code.</summary>
		public static bool BeforeClick(ShipItem __instance, PickupableItem heldItem, ref bool __result)
		{
			try
			{
				if (__instance == null || __instance.GetComponent<CoopItem>() == null)
				{
					return true;
				}
				// For any coop the game's own click is skipped, even when nothing happens.
				__result = false;
				if (!__instance.sold || heldItem == null)
				{
					return false;
				}
				var flock = Of(__instance);
				Live(flock);
				float room = MaxPortions - flock.portions;
				if (room < 1f)
				{
					VittlesPlugin.Note("The hens have food enough for now.");
					return false;
				}
				var bottle = heldItem.GetComponent<ShipItemBottle>();
				if (bottle != null && bottle.GetComponent<BowlItem>() != null && bottle.health > 0.001f
					&& Mathf.RoundToInt(bottle.amount) == Dry.Oatmeal)
				{
					// Portions may be fractional. With 2.5 room and 4 in the bowl, 2.5 are taken
					// and 1.5 are left.
					float ate = Mathf.Min(room, bottle.health);
					flock.portions += ate;
					bottle.health -= ate;
					if (bottle.health <= 0.001f)
					{
						bottle.health = 0f;
						// Zeroing the amount clears what the bowl holds once it is empty.
						bottle.amount = 0f;
					}
					try
					{
						bottle.UpdateLookText();
						bottle.GetComponent<BowlItem>().Refresh(true);
					}
					catch (Exception)
					{
					}
					Fed(__instance, flock);
					return false;
				}
				var food = heldItem.GetComponent<ShipItemFood>();
				int kind = food != null ? SailwindProvisions.Provisions.FoodKindOf(food.gameObject) : -1;
				// a pile of peas or sea biscuit (one portion each)
				if (kind == PeasKind || kind == SeaBiscuitKind)
				{
					flock.portions += 1f;
					food.DestroyItem();
					Fed(__instance, flock);
					return false;
				}
				VittlesPlugin.Note("Hens eat oatmeal (a bowl of it), a pile of peas or sea biscuit crumbles.");
				return false;
			}
			catch (Exception error)
			{
				VittlesPlugin.Log.LogWarning("Vittles (hens): " + error.Message);
				// On an error the click goes back to the game.
				return true;
			}
		}

		private static void Fed(ShipItem coop, Flock f)
		{
			float now = Day();
			for (int hen = 0; hen < HenCount; hen++)
			{
				// Every hungry hen eats now while portions last; each is fed for three days from
				// this moment.
				if (f.fedUntil[hen] < now && f.portions >= 1f)
				{
					f.portions -= 1f;
					f.fedUntil[hen] = now + EatsEvery;
				}
			}
			try
			{
				UISoundPlayer.instance.PlayUISound(UISounds.stash, 0.6f, 1.3f);
			}
			catch (Exception) { }
			var rig = coop.GetComponent<CoopItem>();
			if (rig != null)
			{
				rig.Peck();
				rig.Describe();
			}
			VittlesPlugin.Note("The hens are fed (" + Mathf.RoundToInt(f.portions) + " portions put by).");
		}

		/// <summary>
		/// An empty-handed press on a sold coop hands out one egg, at most one per frame. Holding the
		/// mod's key leaves the press to the game.
		/// </summary>
		public static void AfterMainButtonDown(GoPointer __instance, ref bool __result)
		{
			try
			{
				// Only a press the game accepted, made with an empty hand, can take an egg.
				if (!__result || __instance == null || __instance.GetHeldItem() != null)
				{
					return;
				}
				if (VittlesPlugin.VittlesKey != null && Input.GetKey(VittlesPlugin.VittlesKey.Value))
				{
					return;
				}
				if (_eggFrame == Time.frameCount)
				{
					// An egg was already taken this frame.
					__result = false;
					return;
				}
				_eggFrame = -1;
				var pointed = Traverse.Create(__instance).Field("pointedAtButton").GetValue<GoPointerButton>();
				var coop = pointed != null ? pointed.GetComponent<CoopItem>() : null;
				if (coop == null)
				{
					return;
				}
				var item = coop.GetComponent<ShipItem>();
				if (item == null || !item.sold)
				{
					return;
				}
				var flock = Of(coop);
				Live(flock);
				if (flock.eggs < 1f)
				{
					if (item.nailed)
					{
						VittlesPlugin.Note(Fed(flock) > 0 ? "No eggs yet." : "No eggs - the hens need feeding.");
					}
					return;
				}
				var egg = VFoods.Spawn(EggKind, coop.transform.position + Vector3.up * 0.6f, coop.transform.rotation);
				if (egg == null)
				{
					return;
				}
				// The egg is counted off only after it was spawned, so a failed spawn loses
				// nothing.
				flock.eggs -= 1f;
				coop.Describe();
				// The press is consumed so the game does not act on the coop as well.
				__result = false;
				_eggFrame = Time.frameCount;
				VittlesPlugin.HandOver(__instance, egg);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>Hand one egg out of a coop's straw: the hatch's own press and the lid's share it.</summary>
		internal static void TakeEgg(CoopItem coop, GoPointer pointer)
		{
			if (coop == null || pointer == null || _eggFrame == Time.frameCount)
			{
				return;
			}
			var item = coop.GetComponent<ShipItem>();
			if (item == null || !item.sold)
			{
				return;
			}
			var flock = Of(coop);
			Live(flock);
			if (flock.eggs < 1f)
			{
				// Unlike the button press, this note shows whether or not the coop is nailed.
				VittlesPlugin.Note(Fed(flock) > 0 ? "No eggs yet." : "No eggs - the hens need feeding.");
				return;
			}
			var egg = VFoods.Spawn(EggKind, coop.transform.position + Vector3.up * 0.6f, coop.transform.rotation);
			if (egg == null)
			{
				return;
			}
			flock.eggs -= 1f;
			_eggFrame = Time.frameCount;
			coop.Describe();
			VittlesPlugin.HandOver(pointer, egg);
		}

		/// <summary>Feed the hens through the hatch: the same path as a click on the coop.</summary>
		internal static void FeedThrough(CoopItem c, PickupableItem held)
		{
			var item = c != null ? c.GetComponent<ShipItem>() : null;
			if (item == null)
			{
				return;
			}
			bool ignored = false;
			// The click result is not needed here.
			BeforeClick(item, held, ref ignored);
		}

		internal static void Page(CoopItem c, List<string> lines, out string title)
		{
			title = "Chicken coop";
			var flock = Of(c);
			Live(flock);
			int fed = Fed(flock);
			lines.Add(HenCount + " hens, " + fed + " fed. " + Mathf.RoundToInt(flock.eggs)
				+ (Mathf.RoundToInt(flock.eggs) == 1 ? " egg" : " eggs") + " in the straw (up to "
				+ MaxEggs + ").");
			lines.Add(Mathf.RoundToInt(flock.portions) + " portions of feed put by. "
				+ "Each hen eats one every three days.");
			lines.Add("Feed them a bowl of oatmeal, a pile of peas or sea biscuit crumbles: hold it and "
				+ "press use on the coop. Fed hens lay an egg a day each; unfed hens stop laying but "
				+ "never die.");
			lines.Add("An empty hand on the coop takes an egg. Eggs keep three weeks: fry them in the skillet, "
				+ "or put them in salmagundi or sea pie.");
		}

		internal static void BeforeSave(HashSet<int> alive)
		{
			var text = new System.Text.StringBuilder();
			foreach (var pair in _flocks)
			{
				if (alive != null && !alive.Contains(pair.Key))
				{
					continue;
				}
				Flock f = pair.Value;
				if (text.Length > 0)
				{
					text.Append(';');
				}
				// Format: "id=portions,eggs,lastDay,fed0,fed1,fed2", with flocks joined by ';',
				// for example "4021=2.5,7,15.25,16.5,16.5,14". Eggs are written as whole numbers.
				// A null set of live ids saves every flock.
				text.Append(pair.Key.ToString(Inv)).Append('=')
					.Append(f.portions.ToString("0.##", Inv)).Append(',')
					.Append(f.eggs.ToString("0", Inv)).Append(',')
					.Append(f.lastDay.ToString("0.###", Inv));
				foreach (float day in f.fedUntil)
				{
					text.Append(',').Append(day.ToString("0.###", Inv));
				}
			}
			GameState.modData[Key] = text.ToString();
		}

		internal static void AfterLoad()
		{
			// Clearing first keeps flocks from one save out of the next.
			_flocks.Clear();
			if (GameState.modData == null || !GameState.modData.TryGetValue(Key, out var text)
				|| string.IsNullOrEmpty(text))
			{
				return;
			}
			foreach (var part in text.Split(';'))
			{
				int eq = part.IndexOf('=');
				if (eq <= 0 || !int.TryParse(part.Substring(0, eq), NumberStyles.Integer, Inv, out int id))
				{
					continue;
				}
				var fields = part.Substring(eq + 1).Split(',');
				// Entries with a bad id or fewer than six fields are skipped. A field that fails
				// to parse reads as 0.
				if (fields.Length < 6)
				{
					continue;
				}
				var f = new Flock();
				float.TryParse(fields[0], NumberStyles.Float, Inv, out f.portions);
				float.TryParse(fields[1], NumberStyles.Float, Inv, out f.eggs);
				float.TryParse(fields[2], NumberStyles.Float, Inv, out f.lastDay);
				for (int hen = 0; hen < HenCount; hen++)
				{
					float.TryParse(fields[3 + hen], NumberStyles.Float, Inv, out f.fedUntil[hen]);
				}
				_flocks[id] = f;
			}
		}
	}

	/// <summary>
	/// The coop's egg hatch: an empty-handed press on it takes an egg, and a held food is fed to the
	/// flock through the coop itself.
	/// </summary>
	public class CoopHatch : GoPointerButton
	{
		private int _fired = -1;

		public override void OnActivate(GoPointer activatingPointer)
		{
			if (_fired == Time.frameCount || activatingPointer == null
				|| activatingPointer.GetHeldItem() != null)
			{
				return;
			}
			// Marked before the call, so a second activation in the same frame does nothing.
			_fired = Time.frameCount; // one egg per press
			try
			{
				Hens.TakeEgg(GetComponentInParent<CoopItem>(), activatingPointer);
			}
			catch (Exception)
			{
			}
		}

		public override bool OnItemClick(PickupableItem heldItem)
		{
			try
			{
				Hens.FeedThrough(GetComponentInParent<CoopItem>(), heldItem);
			}
			catch (Exception)
			{
			}
			// Returning false leaves nothing more for the game to do with the held item.
			return false;
		}
	}
}
