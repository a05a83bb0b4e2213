// Stand-in for Godot's 2D and UI nodes (GodotSharp): canvas items, controls, containers, split containers, buttons, text fields.
using System;

namespace Godot
{
    /// <summary>
    /// Base of the 2D and UI nodes.
    /// </summary>
    public class CanvasItem : Node
    {
        private bool _visible = true;

        /// <summary>
        /// Whether the item is drawn (if its parents are).
        /// </summary>
        public bool Visible
        {
            get => _visible;
            set => _visible = value;
        }

        /// <summary>
        /// Makes the item visible.
        /// </summary>
        public void Show()
        {
            Visible = true;
        }

        /// <summary>
        /// Hides the item.
        /// </summary>
        public void Hide()
        {
            Visible = false;
        }

        /// <summary>
        /// True when the item and all its CanvasItem parents are visible.
        /// </summary>
        public bool IsVisibleInTree()
        {
            for (CanvasItem item = this; item != null; item = item.GetParent() as CanvasItem)
            {
                if (!item._visible)
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Base of the UI nodes: a rectangle placed by its offsets from its anchors.
    /// </summary>
    public class Control : CanvasItem
    {
        /// <summary>Distance of the left edge from its anchor.</summary>
        public float OffsetLeft { get; set; }

        /// <summary>Distance of the top edge from its anchor.</summary>
        public float OffsetTop { get; set; }

        /// <summary>Distance of the right edge from its anchor.</summary>
        public float OffsetRight { get; set; }

        /// <summary>Distance of the bottom edge from its anchor.</summary>
        public float OffsetBottom { get; set; }
    }

    /// <summary>
    /// A control that lays out its children.
    /// </summary>
    public class Container : Control
    {
    }

    /// <summary>
    /// A container laying its children in a row or a column.
    /// </summary>
    public class BoxContainer : Container
    {
    }

    /// <summary>
    /// A container laying its children in a row.
    /// </summary>
    public class HBoxContainer : BoxContainer
    {
    }

    /// <summary>
    /// A container laying its children in a column.
    /// </summary>
    public class VBoxContainer : BoxContainer
    {
    }

    /// <summary>
    /// A container drawing a panel behind its children.
    /// </summary>
    public class PanelContainer : Container
    {
    }

    /// <summary>
    /// A container with margins around its children.
    /// </summary>
    public class MarginContainer : Container
    {
    }

    /// <summary>
    /// A container showing the SubViewport it holds.
    /// </summary>
    public class SubViewportContainer : Container
    {
    }

    /// <summary>
    /// A container of two children split by a draggable bar. Emitting "dragged" (with the offset) raises Dragged.
    /// </summary>
    public class SplitContainer : Container
    {
        /// <summary>
        /// Handler of Dragged.
        /// </summary>
        public delegate void DraggedEventHandler(long offset);

        /// <summary>
        /// Signals of SplitContainer.
        /// </summary>
        public class SignalName
        {
            /// <summary>Emitted when the bar is dragged by the user.</summary>
            public static readonly StringName Dragged = "dragged";
        }

        /// <summary>
        /// Raised when the bar is dragged, with the new offset.
        /// </summary>
        public event DraggedEventHandler Dragged
        {
            add => Connect(SignalName.Dragged, Callable.From<long>(new Action<long>(value)));
            remove => Disconnect(SignalName.Dragged, Callable.From<long>(new Action<long>(value)));
        }
    }

    /// <summary>
    /// A split container with its bar between left and right.
    /// </summary>
    public class HSplitContainer : SplitContainer
    {
    }

    /// <summary>
    /// A split container with its bar between top and bottom.
    /// </summary>
    public class VSplitContainer : SplitContainer
    {
    }

    /// <summary>
    /// Base of the buttons.
    /// </summary>
    public class BaseButton : Control
    {
        /// <summary>
        /// Whether a toggle button is pressed.
        /// </summary>
        public bool ButtonPressed { get; set; }

        /// <summary>
        /// Sets the pressed state without emitting the toggled signal.
        /// </summary>
        public void SetPressedNoSignal(bool pressed)
        {
            ButtonPressed = pressed;
        }
    }

    /// <summary>
    /// A button.
    /// </summary>
    public class Button : BaseButton
    {
    }

    /// <summary>
    /// A button that opens a list of options.
    /// </summary>
    public class OptionButton : Button
    {
    }

    /// <summary>
    /// A multi-line text field.
    /// </summary>
    public class TextEdit : Control
    {
        /// <summary>The text.</summary>
        public string Text { get; set; } = string.Empty;
    }

    /// <summary>
    /// A one-line text field.
    /// </summary>
    public class LineEdit : Control
    {
        /// <summary>The text.</summary>
        public string Text { get; set; } = string.Empty;
    }
}
