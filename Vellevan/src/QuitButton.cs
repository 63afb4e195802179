using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Vellevan
{
    /// <summary>
    /// A button that quits through a confirmation: the first press does not quit but turns
    /// the button into the question, and a second press on the button itself quits.
    /// A press anywhere else, or letting the question outlive <see cref="AskSeconds"/>,
    /// refuses it and turns the button back into itself.
    /// </summary>
    public sealed class QuitButton
    {
        /// <summary>How long the question waits before it is refused on its own.</summary>
        public const float AskSeconds = 4f;

        public const string Asked = "Quit? Click again";

        private static readonly Color AskColour = new Color(0.78f, 0.22f, 0.18f);

        public readonly Button Button;

        private readonly string words;
        private readonly Action quit;
        private readonly Color back;
        private readonly Color ink;
        private float askedUntil;

        public bool Asking { get; private set; }

        public QuitButton(string name, string words, float width, float size,
                          Ui.Kind kind, Action click, Action quit)
        {
            this.words = words;
            this.quit = quit;

            // The caller's click runs on every press, including the first one that only asks.
            Button = Ui.Button(name, words, () => { click?.Invoke(); Pressed(); }, kind, size);
            Button.style.width = width;
            // Captured once so Reset can restore the look the button had before any question.
            back = Button.style.backgroundColor.value;
            ink = Button.style.color.value;

            Button.RegisterCallback<PointerEnterEvent>(_ =>
            {
                if (Asking)
                    Button.style.backgroundColor = Color.Lerp(AskColour, Color.white, 0.12f);
            });
            Button.RegisterCallback<PointerLeaveEvent>(_ =>
            {
                if (Asking) Button.style.backgroundColor = AskColour;
            });
        }

        private void Pressed()
        {
            // A press while asking is the confirmation: the button is restored first so it is
            // never left in the question state after the quit callback runs.
            if (Asking) { Reset(); quit(); return; }

            Asking = true;
            // Unscaled time so a paused or slowed game cannot stretch or freeze the question's
            // timeout.
            askedUntil = Time.unscaledTime + AskSeconds;
            Button.text = Asked;
            Button.style.backgroundColor = AskColour;
            Button.style.color = Color.white;
            // The border is dropped while asking; Reset puts one back only for a mostly
            // transparent background.
            Ui.Border(Button, 0f, Color.clear);
        }

        /// <summary>The question is refused and the button is itself again.</summary>
        public void Reset()
        {
            if (!Asking) return;
            Asking = false;

            Button.text = words;
            Button.style.backgroundColor = back;
            Button.style.color = ink;
            if (back.a < 0.9f) Ui.Border(Button, 2f, new Color(1f, 1f, 1f, 0.35f));
        }

        /// <summary>While a question stands: outliving it refuses it, and so does a press anywhere else.</summary>
        public void Tick()
        {
            if (!Asking) return;
            // Outliving the question refuses it without looking at this frame's press.
            if (Time.unscaledTime > askedUntil) { Reset(); return; }

            // A press on the button itself is left to the click handler, which turns it into the
            // confirmation.
            if (KeyBindings.MousePressed(out var screen) && !Over(screen)) Reset();
        }

        private bool Over(Vector2 screen)
        {
            // A button not attached to a panel cannot be under the pointer, so any press counts as
            // elsewhere.
            if (Button.panel == null) return false;

            // Mouse coordinates count y up from the bottom while panel space counts down from the
            // top, so y is flipped before the conversion.
            var p = RuntimePanelUtils.ScreenToPanel(Button.panel,
                new Vector2(screen.x, Screen.height - screen.y));
            return Button.worldBound.Contains(p);
        }
    }
}
