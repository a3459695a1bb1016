using HarmonyLib;
using UnityEngine;

namespace Vittles
{
    // Marks a baking sheet.
    public class BakingSheetItem : MonoBehaviour { }
}
