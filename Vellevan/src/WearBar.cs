using Vellevan.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Vellevan
{
   /// <summary>
   /// A thin stripe along a toolbar item's button showing how much of the
   /// item's uses is left. It stays hidden until some are spent, and its
   /// hue runs from red when nearly spent to green when fresh.
   /// </summary>
   public static class WearBar
   {
      /// <summary>
      /// Builds the stripe, hidden, with its fill as the only child; Show
      /// decides visibility and fill.
      /// </summary>
      public static VisualElement Make(string name)
      {
         VisualElement wear = new VisualElement
         {
            name = name,
            pickingMode = PickingMode.Ignore,
            style =
            {
               position = Position.Absolute,
               height = 6,
               backgroundColor = new Color(0.05f, 0.05f, 0.05f, 0.9f),
            }
         };
         Ui.Round(wear, 2);
         VisualElement fill = new VisualElement
         {
            name = name + "-fill",
            pickingMode = PickingMode.Ignore,
         };
         fill.style.position = Position.Absolute;
         fill.style.left = 0;
         fill.style.top = 0;
         fill.style.bottom = 0;
         Ui.Round(fill, 2);
         wear.Add(fill);
         wear.style.display = DisplayStyle.None;
         return wear;
      }

      public static void Show(VisualElement track, ItemDef def, ItemState state)
      {
         if (track == null)
            return;
         // Items with no use limit, or not yet used, show no stripe at all.
         bool worn = def != null && def.Uses > 0 && state != null && state.Used > 0;
         track.style.display = worn ? DisplayStyle.Flex : DisplayStyle.None;
         if (!worn)
            return;
         // Left over Uses, held between 0 and 1: 3 left of 12 gives 0.25, a quarter-width fill.
         float fraction = Mathf.Clamp01((float)ItemState.Left(state, def) / def.Uses);
         // Relies on Make having added the fill as the only child.
         VisualElement fill = track[0];
         fill.style.width = Length.Percent(fraction * 100f);
         // Hue is a third of the fraction, so full is 1/3 (green), half is 1/6 (yellow) and empty
         // is 0 (red).
         fill.style.backgroundColor = Color.HSVToRGB(fraction / 3f, 1f, 0.95f);
      }
   }
}
