// Stand-in for the game's interface. Nothing is drawn: widgets record the labels they show in
// PlayerInput.Drawn, and a button, checkbox, slider, menu option or gizmo acts when a click on its
// label was queued in PlayerInput, as a player would click it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Verse;

namespace Verse
{
    public static class PlayerInput
    {
        public static List<string> Drawn = new List<string>();
        private static readonly List<string> clicks = new List<string>();
        private static readonly Dictionary<string, float> sliders = new Dictionary<string, float>();

        /// <summary>Queues a click on the next control whose label contains text.</summary>
        public static void Click(string text) => clicks.Add(text);
        /// <summary>Moves the slider drawn under the label that contains text.</summary>
        public static void SetSlider(string text, float value) => sliders[text] = value;
        public static void Clear() { Drawn.Clear(); clicks.Clear(); sliders.Clear(); }

        internal static string LastLabel => Drawn.Count > 0 ? Drawn[Drawn.Count - 1] : "";

        internal static void Draw(string label) => Drawn.Add(label);

        internal static bool Clicked(string label)
        {
            Draw(label);
            return Hit(label);
        }

        internal static bool Hit(string label)
        {
            string hit = clicks.FirstOrDefault(label.Contains);
            if (hit == null) return false;
            clicks.Remove(hit);
            return true;
        }

        internal static float Slide(float value)
        {
            string key = sliders.Keys.FirstOrDefault(LastLabel.Contains);
            if (key == null) return value;
            value = sliders[key];
            sliders.Remove(key);
            return value;
        }
    }

    public enum GameFont { Small, Medium }
    public enum WindowLayer { Dialog }

    public static class Text
    {
        public static GameFont Font;
        /// <summary>
        /// Height here is a rough estimate from the character count, unlike RimWorld, which
        /// measures the text in the current font. For example, 100 characters at width 350 give 22
        /// × (1 + 700 / 350) = 66.
        /// </summary>
        public static float CalcHeight(string text, float width) => 22f * (1 + (text?.Length ?? 0) * 7 / Math.Max(1, (int)width));
    }

    public static class Mouse
    {
        /// <summary>
        /// Always false in this stub, so nothing ever counts as hovered, whereas RimWorld tests the
        /// cursor against the rect.
        /// </summary>
        public static bool IsOver(Rect rect) => false;
    }

    public static class TooltipHandler
    {
        /// <summary>
        /// Does nothing here, whereas RimWorld shows the tip while the mouse is over the rect.
        /// </summary>
        public static void TipRegion(Rect rect, string tip) { }
    }

    public static class Widgets
    {
        public static void Label(Rect rect, string label) => PlayerInput.Draw(label);
        public static bool ButtonText(Rect rect, string label) => PlayerInput.Clicked(label);
        /// <summary>An invisible button over the label drawn last.</summary>
        public static bool ButtonInvisible(Rect rect) => PlayerInput.Hit(PlayerInput.LastLabel);
        public static void DrawMenuSection(Rect rect) { }
        public static void DrawHighlight(Rect rect) { }
        public static void DrawHighlightSelected(Rect rect) { }
        /// <summary>
        /// The scroll position is never changed and nothing is clipped, unlike RimWorld's scroll
        /// view.
        /// </summary>
        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect, bool showScrollbars = true) { }
        public static void EndScrollView() { }
    }

    public class Listing_Standard
    {
        public void Begin(Rect rect) { }
        public void End() { }
        /// <summary>
        /// Gap moves nothing here, whereas RimWorld's listing advances its cursor by gapHeight.
        /// </summary>
        public void Gap(float gapHeight = 12f) { }
        public void Label(string label) => PlayerInput.Draw(label);
        public bool ButtonText(string label) => PlayerInput.Clicked(label);
        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            if (PlayerInput.Clicked(label)) checkOn = !checkOn;
        }
        public float Slider(float val, float min, float max) => Mathf.Clamp(PlayerInput.Slide(val), min, max);
    }

    public abstract class Window
    {
        public bool doCloseButton;
        public bool doCloseX;
        public bool forcePause;
        public bool absorbInputAroundWindow;
        public virtual Vector2 InitialSize => new Vector2(500f, 500f);
        public abstract void DoWindowContents(Rect inRect);
        public virtual void PreClose() { }
        public void Close() => Find.WindowStack.TryRemove(this);
    }

    public class WindowStack
    {
        public List<Window> Windows = new List<Window>();
        public void Add(Window window) => Windows.Add(window);

        public bool TryRemove(Window window)
        {
            if (!Windows.Remove(window)) return false;
            window.PreClose();
            return true;
        }

        public T WindowOfType<T>() where T : Window => Windows.OfType<T>().FirstOrDefault();

        /// <summary>Draws each open window once, topmost last; a close button click closes it.</summary>
        public void WindowStackOnGUI()
        {
            foreach (Window w in Windows.ToList())
            {
                if (!Windows.Contains(w)) continue;
                w.DoWindowContents(new Rect(0f, 0f, w.InitialSize.x, w.InitialSize.y));
                if (w.doCloseButton && Windows.Contains(w) && PlayerInput.Clicked("Close")) w.Close();
            }
        }
    }

    public class FloatMenuOption
    {
        public string Label;
        public Action action;
        public FloatMenuOption(string label, Action action) { Label = label; this.action = action; }
    }

    public class FloatMenu : Window
    {
        public List<FloatMenuOption> options;
        public FloatMenu(List<FloatMenuOption> options) { this.options = options; }

        public override void DoWindowContents(Rect inRect)
        {
            foreach (FloatMenuOption option in options)
            {
                if (PlayerInput.Clicked(option.Label))
                {
                    Close();
                    option.action?.Invoke();
                    return;
                }
            }
        }
    }

    public class Dialog_MessageBox : Window
    {
        public string text, title, buttonAText, buttonBText;
        private readonly Action buttonAAction, buttonBAction;

        /// <summary>
        /// buttonADestructive, acceptAction, cancelAction and layer are ignored in this stub. In
        /// RimWorld, acceptAction runs when Enter is pressed and cancelAction when Escape is
        /// pressed.
        /// </summary>
        public Dialog_MessageBox(string text, string buttonAText = null, Action buttonAAction = null, string buttonBText = null, Action buttonBAction = null,
            string title = null, bool buttonADestructive = false, Action acceptAction = null, Action cancelAction = null, WindowLayer layer = WindowLayer.Dialog)
        {
            this.text = text; this.buttonAText = buttonAText ?? "OK"; this.buttonAAction = buttonAAction;
            this.buttonBText = buttonBText; this.buttonBAction = buttonBAction; this.title = title;
        }

        public override void DoWindowContents(Rect inRect)
        {
            if (title != null) Widgets.Label(inRect, title);
            Widgets.Label(inRect, text);
            if (Widgets.ButtonText(inRect, buttonAText)) { Close(); buttonAAction?.Invoke(); }
            else if (buttonBText != null && Widgets.ButtonText(inRect, buttonBText)) { Close(); buttonBAction?.Invoke(); }
        }
    }

    /// <summary>The mod settings page; closing it writes the settings.</summary>
    public class Dialog_ModSettings : Window
    {
        private readonly Mod mod;
        public Dialog_ModSettings(Mod mod) { this.mod = mod; doCloseButton = true; }
        public override Vector2 InitialSize => new Vector2(900f, 700f);
        public override void DoWindowContents(Rect inRect) => mod.DoSettingsWindowContents(new Rect(0f, 40f, inRect.width, inRect.height - 40f));
        public override void PreClose() => mod.WriteSettings();
    }

    public abstract class Gizmo
    {
        public abstract string Label { get; }
        public abstract void ProcessInput();
    }

    public class Command : Gizmo
    {
        public string defaultLabel;
        public string defaultDesc;
        public override string Label => defaultLabel;
        public override void ProcessInput() { }
    }

    public class Command_Action : Command
    {
        public Action action;
        public override void ProcessInput() => action();
    }

    public static class GizmoGridDrawer
    {
        /// <summary>Shows the gizmos of the selected things and runs the one clicked.</summary>
        public static void DrawGizmoGridFor(IEnumerable<object> selectedObjects)
        {
            foreach (Gizmo gizmo in selectedObjects.OfType<ThingWithComps>().SelectMany(t => t.GetGizmos()).ToList())
                if (PlayerInput.Clicked(gizmo.Label)) gizmo.ProcessInput();
        }
    }
}

namespace LudeonTK
{
    public enum DebugActionType { Action, ToolMap, ToolMapForPawns }

    [AttributeUsage(AttributeTargets.Method)]
    public class DebugActionAttribute : Attribute
    {
        public string category;
        public string name;
        public DebugActionType actionType;
        public DebugActionAttribute(string category = null, string name = null) { this.category = category; this.name = name; }
    }

    public class DebugActionNode
    {
        public string label;
        public DebugActionType actionType;
        public Action action;
        public Action<Pawn> pawnAction;
        public List<DebugActionNode> children = new List<DebugActionNode>();

        public DebugActionNode(string label, DebugActionType actionType = DebugActionType.Action, Action action = null, Action<Pawn> pawnAction = null)
        {
            this.label = label; this.actionType = actionType; this.action = action; this.pawnAction = pawnAction;
        }

        public void AddChild(DebugActionNode child) => children.Add(child);
    }

    /// <summary>The dev menu: every [DebugAction] method of the game and its mods, under its category.</summary>
    public static class DebugActionsMenu
    {
        public static List<DebugActionNode> BuildRoots()
        {
            List<DebugActionNode> roots = new List<DebugActionNode>();
            foreach (MethodInfo m in GenTypes.AllTypes.SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
            {
                DebugActionAttribute attr = m.GetCustomAttribute<DebugActionAttribute>();
                if (attr == null) continue;
                DebugActionNode node = new DebugActionNode($"{attr.category}/{attr.name}", attr.actionType);
                if (m.ReturnType == typeof(List<DebugActionNode>)) node.children = (List<DebugActionNode>)m.Invoke(null, null);
                else node.action = () => m.Invoke(null, null);
                roots.Add(node);
            }
            return roots;
        }

        /// <summary>Follows the labels down the menu and runs the node reached, on the pawn for pawn tools.</summary>
        public static void Run(Pawn target, params string[] path)
        {
            List<DebugActionNode> level = BuildRoots();
            DebugActionNode node = null;
            foreach (string label in path)
            {
                node = level.First(n => n.label == label);
                level = node.children;
            }
            node.action?.Invoke();
            node.pawnAction?.Invoke(target);
        }
    }
}
