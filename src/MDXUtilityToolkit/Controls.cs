/*
 * Immediate-mode dialog controls drawn with Direct3D: static text, buttons, check boxes, combo
 * boxes, one-line edit boxes and list boxes. Each control gets its look from a list of Elements
 * passed to SetElements, and its place from SetBounds, which rebuilds its rectangles through
 * UpdateRects. The dialog then feeds it mouse and keyboard messages through HandleMouse and
 * HandleKeyboard, where a control takes the focus with Dialog.RequestFocus, and calls Render every
 * frame, which draws through the parent dialog's DrawSprite and DrawText. Render and the hit tests
 * index the element list directly, so SetElements and SetBounds must both have run before a
 * control is drawn or clicked. Checkbox and ComboBox derive from Button and reuse its isPressed
 * state.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.DirectX.Direct3D;

namespace MDXUtilityToolkit
{
    /// <summary>
    /// The six values carry the names of the six control classes below; none of these classes reads
    /// them.
    /// </summary>
    public enum ControlType
    {
        StaticText,
        Button,
        CheckBox,
        ComboBox,
        EditBox,
        ListBox,
    }

    /// <summary>
    /// How one part of a control is drawn: a rectangle of one of the dialog's textures tinted by
    /// TextureColor, and text in one of the dialog's fonts, in FontColor, placed by textFormat.
    /// </summary>
    public class Element
    {
        /// <summary>
        /// Chooses the dialog texture that DrawSprite cuts textureRect from.
        /// </summary>
        public int TextureIndex;
        /// <summary>
        /// Passed to parentDialog.GetFont by MeasureText and RowHeight.
        /// </summary>
        public int FontIndex;
        public DrawTextFormat textFormat;
        public Rectangle textureRect;
        public Color TextureColor;
        public Color FontColor;

        /// <summary>
        /// Every field is a value type (int, enum, Rectangle, Color), so the shallow copy shares
        /// nothing with the original.
        /// </summary>
        public Element Clone()
        {
            return (Element)this.MemberwiseClone();
        }
    }

    /// <summary>
    /// Base of the dialog controls. Coordinates are relative to the dialog. The dialog hands
    /// mouse messages (point already made dialog-relative) and keyboard messages to
    /// HandleMouse/HandleKeyboard, which answer true when they used the message.
    /// </summary>
    public class Control
    {
        protected Dialog parentDialog;
        /// <summary>
        /// The indexer reads this list without a range check, so each control needs as many
        /// elements as its Render uses: one for StaticText, Button and EditBox, two for Checkbox
        /// and ListBox, and four for ComboBox.
        /// </summary>
        protected ArrayList elementList = new ArrayList();
        public int ID;
        internal Keys hotKey = Keys.None;
        internal bool isDefault;
        protected bool visible = true;
        protected bool enabled = true;
        /// <summary>
        /// Set and cleared by OnFocusIn/OnFocusOut; EditBox draws its caret only while this is
        /// true.
        /// </summary>
        protected bool hasFocus;
        protected int controlX, controlY, width, height;
        /// <summary>
        /// Only UpdateRects sets this, so it stays an empty rectangle until SetBounds has been
        /// called.
        /// </summary>
        internal Rectangle boundingBox;

        public Control(Dialog parent)
        {
            parentDialog = parent;
        }

        public Dialog Parent { get { return parentDialog; } }
        public bool IsVisible { get { return visible; } set { visible = value; } }
        public bool IsEnabled { get { return enabled; } set { enabled = value; } }

        public Element this[int index]
        {
            // An index past the end throws; an entry that is not an Element comes back as null.
            get { return elementList[index] as Element; }
            set { elementList[index] = value; }
        }

        /// <summary>
        /// Keeps the caller's list itself, so later changes to that list or to its Elements show on
        /// this control.
        /// </summary>
        internal void SetElements(ArrayList elements)
        {
            elementList = elements;
        }

        /// <summary>
        /// This is the only place in these classes that calls UpdateRects, so the derived
        /// rectangles of Checkbox and ComboBox are valid only after a SetBounds.
        /// </summary>
        internal void SetBounds(int x, int y, int w, int h)
        {
            controlX = x; controlY = y; width = w; height = h;
            UpdateRects();
        }

        /// <summary>
        /// Overrides call the base first so that boundingBox is set before they derive their own
        /// rectangles from the bounds.
        /// </summary>
        protected virtual void UpdateRects()
        {
            boundingBox = new Rectangle(controlX, controlY, width, height);
        }

        /// <summary>
        /// False here, so StaticText never takes the focus; Button, EditBox and ListBox allow it
        /// only while they are visible and enabled.
        /// </summary>
        public virtual bool CanHaveFocus { get { return false; } }
        public virtual void OnFocusIn() { hasFocus = true; }
        public virtual void OnFocusOut() { hasFocus = false; }
        public virtual void OnHotKey() { }
        public virtual bool ContainsPoint(Point pt) { return boundingBox.Contains(pt); }
        public virtual bool HandleMouse(NativeMethods.WindowMessage msg, Point pt, IntPtr wParam, IntPtr lParam) { return false; }
        public virtual bool HandleKeyboard(NativeMethods.WindowMessage msg, IntPtr wParam, IntPtr lParam) { return false; }
        public virtual void Render(Device device, float elapsedTime) { }

        /// <summary>Forgets pressed and opened states (the dialog's Refresh).</summary>
        public virtual void Refresh()
        {
            hasFocus = false;
        }

        /// <summary>A disabled control is drawn half transparent.</summary>
        protected Color StateColor(Color c)
        {
            // Integer division halves the alpha, so 255 becomes 127 and 1 becomes 0.
            return enabled ? c : Color.FromArgb(c.A / 2, c.R, c.G, c.B);
        }

        /// <summary>Width in pixels of text in the element's font (estimated while no font exists).</summary>
        protected int MeasureText(Element e, string text)
        {
            // The font node is fetched before the empty check, so an invalid FontIndex reaches
            // GetFont even for empty text.
            FontNode fn = parentDialog.GetFont(e.FontIndex);
            if (string.IsNullOrEmpty(text))
                return 0;
            if (fn.Font == null)
                return text.Length * fn.Height / 2;
            return fn.Font.MeasureString(DialogResourceManager.GetGlobalInstance().Sprite, text, DrawTextFormat.None, Color.White).Width;
        }

        /// <summary>Height of one text row in the element's font.</summary>
        protected int RowHeight(Element e)
        {
            // Four pixels of spacing are added to the font height, so a 16-pixel font gives
            // 20-pixel rows.
            return parentDialog.GetFont(e.FontIndex).Height + 4;
        }

        protected static Keys KeyOf(IntPtr wParam)
        {
            // Keeps only the low 16 bits of wParam, which hold the virtual-key code in key
            // messages.
            return (Keys)(wParam.ToInt64() & 0xFFFF);
        }
    }

    /// <summary>Text in element 0.</summary>
    public class StaticText : Control
    {
        /// <summary>
        /// Stays null until SetText is called, and is passed to DrawText as it is.
        /// </summary>
        protected string textData;

        public StaticText(Dialog parent) : base(parent) { }

        public void SetText(string text)
        {
            textData = text;
        }

        public override void Render(Device device, float elapsedTime)
        {
            if (!visible)
                return;
            Element e = this[0];
            parentDialog.DrawText(textData, e, boundingBox, true, StateColor(e.FontColor));
        }
    }

    /// <summary>
    /// Raises Click when the left button goes down and up again over it, on its hot key, or on
    /// Space while it has the focus.
    /// </summary>
    public class Button : StaticText
    {
        protected bool isPressed;
        public event EventHandler Click;

        public Button(Dialog parent) : base(parent) { }

        /// <summary>
        /// The message handlers below do not check visible or enabled themselves; only this focus
        /// rule does.
        /// </summary>
        public override bool CanHaveFocus { get { return visible && enabled; } }

        /// <summary>
        /// Virtual so that Checkbox can turn a click into a toggle.
        /// </summary>
        protected virtual void RaiseClick()
        {
            if (Click != null)
                Click(this, EventArgs.Empty);
        }

        /// <summary>
        /// Clicks at once, with no press state and whether or not the button has the focus.
        /// </summary>
        public override void OnHotKey()
        {
            RaiseClick();
        }

        public override void Refresh()
        {
            base.Refresh();
            isPressed = false;
        }

        /// <summary>
        /// A double-click is treated as a second press, so fast repeated clicks each raise Click.
        /// </summary>
        public override bool HandleMouse(NativeMethods.WindowMessage msg, Point pt, IntPtr wParam, IntPtr lParam)
        {
            switch (msg)
            {
                case NativeMethods.WindowMessage.LeftButtonDown:
                case NativeMethods.WindowMessage.LeftButtonDoubleClick:
                    if (ContainsPoint(pt))
                    {
                        isPressed = true;
                        Dialog.RequestFocus(this);
                        return true;
                    }
                    break;
                case NativeMethods.WindowMessage.LeftButtonUp:
                    // The release is consumed whenever the press started here, even when it
                    // happens outside, so no other control receives it.
                    if (isPressed)
                    {
                        isPressed = false;
                        // Released away from the button: no click.
                        if (ContainsPoint(pt))
                            RaiseClick();
                        return true;
                    }
                    break;
            }
            return false;
        }

        /// <summary>
        /// Only Space is handled. Key repeat sends KeyDown again, which only sets isPressed again,
        /// and a KeyUp with no earlier KeyDown returns false.
        /// </summary>
        public override bool HandleKeyboard(NativeMethods.WindowMessage msg, IntPtr wParam, IntPtr lParam)
        {
            if (KeyOf(wParam) != Keys.Space)
                return false;
            if (msg == NativeMethods.WindowMessage.KeyDown)
            {
                isPressed = true;
                return true;
            }
            if (msg == NativeMethods.WindowMessage.KeyUp && isPressed)
            {
                isPressed = false;
                RaiseClick();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike StaticText, the button draws its sprite and then its text in the same rectangle.
        /// </summary>
        public override void Render(Device device, float elapsedTime)
        {
            if (!visible)
                return;
            Element e = this[0];
            Rectangle rect = boundingBox;
            // A pressed button sinks by a pixel or two.
            if (isPressed)
                rect.Offset(1, 2);
            parentDialog.DrawSprite(e, rect, StateColor(e.TextureColor));
            parentDialog.DrawText(textData, e, rect, false, StateColor(e.FontColor));
        }
    }

    /// <summary>
    /// A box (element 0, with the text right of it) and a mark (element 1) shown while checked.
    /// A click toggles IsChecked and raises Changed; setting IsChecked from code raises nothing.
    /// </summary>
    public class Checkbox : Button
    {
        protected bool isChecked;
        protected Rectangle buttonRect;
        protected Rectangle textRect;
        public event EventHandler Changed;

        public Checkbox(Dialog parent) : base(parent) { }

        public bool IsChecked { get { return isChecked; } set { isChecked = value; } }

        /// <summary>
        /// Example: bounds of 200 by 20 give a 20 by 20 box at the left, and text starting 20 + 5 =
        /// 25 px to the right.
        /// </summary>
        protected override void UpdateRects()
        {
            base.UpdateRects();
            buttonRect = new Rectangle(controlX, controlY, height, height);
            // The text starts right of the box and keeps the control's whole width.
            textRect = new Rectangle(controlX + height + height / 4, controlY, width, height);
        }

        /// <summary>
        /// Toggles first, so Changed handlers read the new state. Base is not called, so Click is
        /// never raised for a Checkbox.
        /// </summary>
        protected override void RaiseClick()
        {
            isChecked = !isChecked;
            if (Changed != null)
                Changed(this, EventArgs.Empty);
        }

        /// <summary>
        /// The text sits in textRect, which starts past the box and extends beyond boundingBox by
        /// the box width plus a quarter of it.
        /// </summary>
        public override void Render(Device device, float elapsedTime)
        {
            if (!visible)
                return;
            Element box = this[0];
            parentDialog.DrawSprite(box, buttonRect, StateColor(box.TextureColor));
            parentDialog.DrawText(textData, box, textRect, true, StateColor(box.FontColor));
            if (isChecked)
            {
                Element mark = this[1];
                Rectangle markRect = buttonRect;
                // The mark is inset by a quarter of the height on each side, so a 20-pixel box
                // gets a 10 by 10 mark.
                markRect.Inflate(-height / 4, -height / 4);
                parentDialog.DrawSprite(mark, markRect, StateColor(mark.TextureColor));
            }
        }
    }

    public class ComboBoxItem
    {
        public string ItemText;
        public object ItemData;
    }

    /// <summary>
    /// Element 0 the box and its text, 1 the drop button, 2 the drop-down list, 3 the selected
    /// row. A click on the box opens or closes the list below it; a click on a row selects it,
    /// closes the list and raises Changed if the selection moved. Up/Down change the selection
    /// while focused; the wheel scrolls an open list. SetSelected raises nothing.
    /// </summary>
    public class ComboBox : Button
    {
        /// <summary>
        /// Public, so code that edits the list directly bypasses the selectedIndex handling of
        /// AddItem, Clear and SetSelected.
        /// </summary>
        public ArrayList itemList = new ArrayList();
        /// <summary>
        /// -1 means no selection. AddItem, Clear, SetSelected and Select are the only places here
        /// that change it.
        /// </summary>
        public int selectedIndex = -1;
        protected bool isOpened;
        /// <summary>
        /// Zero until SetDropWidth is called; the open list is never narrower than the box.
        /// </summary>
        protected int dropWidth;
        /// <summary>
        /// The most rows the open list shows at once; it also caps the scrolling in the wheel
        /// handler.
        /// </summary>
        protected int dropRows = 10;
        /// <summary>
        /// Index of the item in the open list's first row.
        /// </summary>
        protected int topIndex;
        protected Rectangle textRect;
        protected Rectangle buttonRect;
        public event EventHandler Changed;

        public ComboBox(Dialog parent) : base(parent) { }

        public int NumberItems { get { return itemList.Count; } }

        /// <summary>
        /// Example: bounds of 150 by 20 put a 20 by 20 drop button at x + 130 and leave 130 px for
        /// the text.
        /// </summary>
        protected override void UpdateRects()
        {
            base.UpdateRects();
            buttonRect = new Rectangle(controlX + width - height, controlY, height, height);
            textRect = new Rectangle(controlX, controlY, width - height, height);
        }

        /// <summary>The open list: below the box, at least as wide as the box.</summary>
        protected Rectangle DropdownRect
        {
            // The row count is clamped to 1..dropRows. With 20-pixel rows, 3 items give a list 60
            // px tall, 25 items 200 px, and an empty list one blank row.
            get
            {
                int rows = Math.Max(1, Math.Min(dropRows, itemList.Count));
                return new Rectangle(controlX, controlY + height, Math.Max(width, dropWidth), rows * RowHeight(this[2]));
            }
        }

        /// <summary>Adds an item and answers its index; the first item added is selected.</summary>
        public int AddItem(string text, object data)
        {
            ComboBoxItem item = new ComboBoxItem();
            item.ItemText = text;
            item.ItemData = data;
            itemList.Add(item);
            if (itemList.Count == 1)
                selectedIndex = 0;
            return itemList.Count - 1;
        }

        public void Clear()
        {
            itemList.Clear();
            selectedIndex = -1;
            topIndex = 0;
            isOpened = false;
        }

        /// <summary>Width a row needs to show the item's text whole.</summary>
        public int GetPreferredItemWidth(int index)
        {
            // The extra 8 px cover the 4-pixel inset Render applies on each side of a row's text.
            return MeasureText(this[2], (itemList[index] as ComboBoxItem).ItemText) + 8;
        }

        public void SetDropWidth(int w)
        {
            dropWidth = w;
        }

        /// <summary>Selects the item at index; -1 (or any index out of range) clears the selection.</summary>
        public void SetSelected(int index)
        {
            selectedIndex = (index >= 0 && index < itemList.Count) ? index : -1;
        }

        public ComboBoxItem GetSelectedItem()
        {
            return selectedIndex == -1 ? null : itemList[selectedIndex] as ComboBoxItem;
        }

        public object GetSelectedData()
        {
            ComboBoxItem item = GetSelectedItem();
            return item == null ? null : item.ItemData;
        }

        /// <summary>
        /// Select is what calls this after a user change; SetSelected and AddItem do not.
        /// </summary>
        public void RaiseChangedEvent(object sender, bool wasTriggeredByUser)
        {
            if (Changed != null)
                Changed(sender, EventArgs.Empty);
        }

        /// <summary>
        /// Losing the focus closes the open list.
        /// </summary>
        public override void OnFocusOut()
        {
            base.OnFocusOut();
            isOpened = false;
        }

        public override void Refresh()
        {
            base.Refresh();
            isOpened = false;
        }

        /// <summary>
        /// Replaces Button's hot key, which would raise Click, with nothing.
        /// </summary>
        public override void OnHotKey()
        {
        }

        /// <summary>
        /// The open list lies below boundingBox but still counts as part of the control.
        /// </summary>
        public override bool ContainsPoint(Point pt)
        {
            return boundingBox.Contains(pt) || (isOpened && DropdownRect.Contains(pt));
        }

        /// <summary>
        /// Picking the row that is already selected raises no event.
        /// </summary>
        private void Select(int index)
        {
            if (index == selectedIndex)
                return;
            selectedIndex = index;
            RaiseChangedEvent(this, true);
        }

        /// <summary>Scrolls the open list so the selected row shows.</summary>
        private void ShowSelected()
        {
            if (selectedIndex < topIndex)
                topIndex = Math.Max(0, selectedIndex);
            else if (selectedIndex >= topIndex + dropRows)
                topIndex = selectedIndex - dropRows + 1;
        }

        public override bool HandleMouse(NativeMethods.WindowMessage msg, Point pt, IntPtr wParam, IntPtr lParam)
        {
            switch (msg)
            {
                case NativeMethods.WindowMessage.LeftButtonDown:
                case NativeMethods.WindowMessage.LeftButtonDoubleClick:
                    // DropdownRect reads element 2, so a combo box needs that element even while
                    // its list is closed.
                    Rectangle drop = DropdownRect;
                    if (isOpened && drop.Contains(pt))
                    {
                        // Example: list top at 100, 20-pixel rows, click at y 145 with topIndex 3
                        // gives row 3 + 45 / 20 = 5. The count check skips the blank row of an
                        // empty list.
                        int index = topIndex + (pt.Y - drop.Y) / RowHeight(this[2]);
                        if (index < itemList.Count)
                            Select(index);
                        isOpened = false;
                        // The release that follows belongs to this click too.
                        isPressed = true;
                        return true;
                    }
                    if (boundingBox.Contains(pt))
                    {
                        isPressed = true;
                        Dialog.RequestFocus(this);
                        isOpened = !isOpened;
                        if (isOpened)
                            ShowSelected();
                        return true;
                    }
                    // A click anywhere else closes the list.
                    isOpened = false;
                    break;
                case NativeMethods.WindowMessage.LeftButtonUp:
                    if (isPressed)
                    {
                        isPressed = false;
                        return true;
                    }
                    break;
                case NativeMethods.WindowMessage.MouseWheel:
                    if (isOpened)
                    {
                        // The wheel delta sits in the high word of wParam, 120 per notch; a
                        // positive count moves topIndex toward 0.
                        int rows = NativeMethods.HiWord(unchecked((uint)wParam.ToInt64())) / 120;
                        // With 25 items and 10 rows, topIndex stays within 0..15. With fewer items
                        // than rows, the upper bound is negative and the outer Max makes it 0.
                        topIndex = Math.Max(0, Math.Min(itemList.Count - dropRows, topIndex - rows));
                        return true;
                    }
                    break;
            }
            return false;
        }

        /// <summary>
        /// Up and Down work with the list closed too, and raise Changed through Select. With no
        /// selection, Down picks item 0. Both keys are consumed even at the ends of the list.
        /// </summary>
        public override bool HandleKeyboard(NativeMethods.WindowMessage msg, IntPtr wParam, IntPtr lParam)
        {
            if (msg != NativeMethods.WindowMessage.KeyDown)
                return false;
            switch (KeyOf(wParam))
            {
                case Keys.Up:
                    if (selectedIndex > 0)
                        Select(selectedIndex - 1);
                    ShowSelected();
                    return true;
                case Keys.Down:
                    if (selectedIndex + 1 < itemList.Count)
                        Select(selectedIndex + 1);
                    ShowSelected();
                    return true;
                case Keys.Escape:
                    if (isOpened)
                    {
                        isOpened = false;
                        return true;
                    }
                    break;
            }
            return false;
        }

        /// <summary>
        /// The button shows "^" while the list is open and "v" while it is closed.
        /// </summary>
        public override void Render(Device device, float elapsedTime)
        {
            if (!visible)
                return;
            Element main = this[0];
            Element button = this[1];
            parentDialog.DrawSprite(main, textRect, StateColor(main.TextureColor));
            ComboBoxItem item = GetSelectedItem();
            if (item != null)
            {
                Rectangle rect = textRect;
                rect.Inflate(-4, 0);
                parentDialog.DrawText(item.ItemText, main, rect, false, StateColor(main.FontColor));
            }
            parentDialog.DrawSprite(button, buttonRect, StateColor(button.TextureColor));
            parentDialog.DrawText(isOpened ? "^" : "v", button, buttonRect, false, StateColor(button.FontColor));

            if (!isOpened)
                return;
            Element dropdown = this[2];
            Element selection = this[3];
            Rectangle drop = DropdownRect;
            // The open list and its rows use their element colours as they are, without the
            // half-transparent disabled tint.
            parentDialog.DrawSprite(dropdown, drop, dropdown.TextureColor);
            int rowHeight = RowHeight(dropdown);
            for (int i = topIndex; i < itemList.Count && i < topIndex + dropRows; i++)
            {
                Rectangle row = new Rectangle(drop.X, drop.Y + (i - topIndex) * rowHeight, drop.Width, rowHeight);
                if (i == selectedIndex)
                    parentDialog.DrawSprite(selection, row, selection.TextureColor);
                row.Inflate(-4, 0);
                parentDialog.DrawText((itemList[i] as ComboBoxItem).ItemText, dropdown, row, false, dropdown.FontColor);
            }
        }
    }

    /// <summary>
    /// One line of text (element 0). A click gives it the focus; then typed characters
    /// (WM_CHAR) go in at the caret, Backspace and Delete remove, Left/Right/Home/End move the
    /// caret. SetText(text, true) selects all, so the next character replaces the text.
    /// </summary>
    public class EditBox : Control
    {
        /// <summary>
        /// Never null: SetText turns null into an empty string.
        /// </summary>
        protected string text = string.Empty;
        /// <summary>
        /// Stays within 0..text.Length; each edit below keeps that range.
        /// </summary>
        protected int caretPosition;
        protected bool isAllSelected;
        /// <summary>
        /// Index of the first character drawn; Render moves it so the caret stays visible.
        /// </summary>
        protected int firstVisible;

        public EditBox(Dialog parent) : base(parent) { }

        public override bool CanHaveFocus { get { return visible && enabled; } }

        /// <summary>
        /// Assigning Text never selects all.
        /// </summary>
        public string Text { get { return text; } set { SetText(value, false); } }

        /// <summary>
        /// Puts the caret at the end and resets the scroll; the next Render scrolls forward to the
        /// caret again.
        /// </summary>
        public void SetText(string newText, bool selectAll)
        {
            text = newText == null ? string.Empty : newText;
            caretPosition = text.Length;
            firstVisible = 0;
            isAllSelected = selectAll;
        }

        /// <summary>
        /// A click only takes the focus; it does not move the caret. The release is consumed but
        /// does not request the focus again.
        /// </summary>
        public override bool HandleMouse(NativeMethods.WindowMessage msg, Point pt, IntPtr wParam, IntPtr lParam)
        {
            switch (msg)
            {
                case NativeMethods.WindowMessage.LeftButtonDown:
                case NativeMethods.WindowMessage.LeftButtonDoubleClick:
                case NativeMethods.WindowMessage.LeftButtonUp:
                    if (!ContainsPoint(pt))
                        return false;
                    if (msg != NativeMethods.WindowMessage.LeftButtonUp)
                        Dialog.RequestFocus(this);
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The only selection is all of the text, so this either clears everything or does nothing.
        /// </summary>
        private void DeleteSelection()
        {
            if (!isAllSelected)
                return;
            text = string.Empty;
            caretPosition = 0;
            isAllSelected = false;
        }

        public override bool HandleKeyboard(NativeMethods.WindowMessage msg, IntPtr wParam, IntPtr lParam)
        {
            if (msg == NativeMethods.WindowMessage.Character)
            {
                // Character messages carry the typed character in wParam; this path does not use
                // KeyOf.
                char c = (char)wParam.ToInt64();
                // Backspace is a control character, so it must be handled before the IsControl
                // test. Example: "abc" with the caret at 3 becomes "ab", caret 2.
                if (c == '\b')
                {
                    if (isAllSelected)
                        DeleteSelection();
                    else if (caretPosition > 0)
                        text = text.Remove(--caretPosition, 1);
                    return true;
                }
                // Enter, Tab, Escape and other control characters are left to others.
                if (char.IsControl(c))
                    return false;
                // With everything selected, a typed character replaces the whole text.
                DeleteSelection();
                text = text.Insert(caretPosition++, c.ToString());
                return true;
            }
            if (msg != NativeMethods.WindowMessage.KeyDown)
                return false;
            switch (KeyOf(wParam))
            {
                // Delete produces no Character message, so it is handled on KeyDown.
                case Keys.Delete:
                    if (isAllSelected)
                        DeleteSelection();
                    else if (caretPosition < text.Length)
                        text = text.Remove(caretPosition, 1);
                    return true;
                case Keys.Left:
                    if (caretPosition > 0) caretPosition--;
                    break;
                case Keys.Right:
                    if (caretPosition < text.Length) caretPosition++;
                    break;
                case Keys.Home:
                    caretPosition = 0;
                    break;
                case Keys.End:
                    caretPosition = text.Length;
                    break;
                default:
                    return false;
            }
            // Caret moves end the select-all without deleting anything.
            isAllSelected = false;
            return true;
        }

        public override void Render(Device device, float elapsedTime)
        {
            if (!visible)
                return;
            Element e = this[0];
            parentDialog.DrawSprite(e, boundingBox, StateColor(e.TextureColor));
            Rectangle textRect = boundingBox;
            textRect.Inflate(-4, 0);
            // Scroll sideways so that the caret stays inside the box.
            if (firstVisible > caretPosition)
                firstVisible = caretPosition;
            // Each pass drops one leading character until the text before the caret fits, leaving
            // 2 px for the caret bar. With the 8 px estimate per character and a width of 92, at
            // most 11 characters fit before the caret: caret 20 gives firstVisible 9.
            while (firstVisible < caretPosition && MeasureText(e, text.Substring(firstVisible, caretPosition - firstVisible)) > textRect.Width - 2)
                firstVisible++;
            Color fontColor = StateColor(e.FontColor);
            if (isAllSelected && text.Length > 0)
            {
                // The highlight covers the visible text from the left edge, up to the box width.
                Rectangle sel = new Rectangle(textRect.X, textRect.Y + 2, Math.Min(textRect.Width, MeasureText(e, text.Substring(firstVisible))), textRect.Height - 4);
                // Drawn with the element's own sprite, tinted with the font colour at alpha 128.
                parentDialog.DrawSprite(e, sel, Color.FromArgb(128, fontColor));
            }
            parentDialog.DrawText(text.Substring(firstVisible), e, textRect, false, fontColor);
            if (hasFocus)
            {
                // The caret is a 2-pixel bar placed at the measured width of the visible text
                // before it.
                int x = textRect.X + MeasureText(e, text.Substring(firstVisible, caretPosition - firstVisible));
                parentDialog.DrawSprite(e, new Rectangle(x, textRect.Y + 3, 2, textRect.Height - 6), fontColor);
            }
        }
    }

    public class ListBoxItem
    {
        public string ItemText;
        public object ItemData;
    }

    /// <summary>
    /// Rows of text over element 0, the selected row marked with element 1. A click selects the
    /// row under it and gives the focus; Up/Down/Home/End move the selection while focused; the
    /// wheel scrolls a list longer than the box. The first item added is selected.
    /// </summary>
    public class ListBox : Control
    {
        public ArrayList itemList = new ArrayList();
        public int selectedIndex = -1;
        protected int topIndex;
        /// <summary>
        /// Pixel inset between the box edges and the rows.
        /// </summary>
        protected const int Margin = 4;

        public ListBox(Dialog parent) : base(parent) { }

        public override bool CanHaveFocus { get { return visible && enabled; } }

        public int NumberItems { get { return itemList.Count; } }

        /// <summary>
        /// Unlike ComboBox.AddItem, this does not return the new index.
        /// </summary>
        public void AddItem(string text, object data)
        {
            ListBoxItem item = new ListBoxItem();
            item.ItemText = text;
            item.ItemData = data;
            itemList.Add(item);
            if (itemList.Count == 1)
                selectedIndex = 0;
        }

        /// <summary>
        /// The selected index is clamped but not shifted: with items a, b, c and b selected,
        /// removing a leaves index 1, which is now c. An emptied list ends with selectedIndex -1
        /// and topIndex 0.
        /// </summary>
        public void RemoveAt(int index)
        {
            itemList.RemoveAt(index);
            if (selectedIndex >= itemList.Count)
                selectedIndex = itemList.Count - 1;
            if (topIndex >= itemList.Count)
                topIndex = Math.Max(0, itemList.Count - 1);
        }

        /// <summary>The selected index (one selection only: previousSelected is not used).</summary>
        public int GetSelectedIndex(int previousSelected)
        {
            return selectedIndex;
        }

        private int VisibleRows
        {
            // Example: a 108-pixel box with 20-pixel rows shows (108 - 8) / 20 = 5 rows; there is
            // never less than one.
            get { return Math.Max(1, (height - 2 * Margin) / RowHeight(this[0])); }
        }

        private void ShowSelected()
        {
            if (selectedIndex < topIndex)
                topIndex = Math.Max(0, selectedIndex);
            else if (selectedIndex >= topIndex + VisibleRows)
                topIndex = selectedIndex - VisibleRows + 1;
        }

        public override bool HandleMouse(NativeMethods.WindowMessage msg, Point pt, IntPtr wParam, IntPtr lParam)
        {
            switch (msg)
            {
                case NativeMethods.WindowMessage.LeftButtonDown:
                case NativeMethods.WindowMessage.LeftButtonDoubleClick:
                    if (!ContainsPoint(pt))
                        return false;
                    Dialog.RequestFocus(this);
                    // Integer division truncates toward zero, so a click in the top margin would
                    // also give row 0; the test on the next line rules that case out.
                    int row = (pt.Y - boundingBox.Y - Margin) / RowHeight(this[0]);
                    // A click below the last item keeps the current selection. The ListBox has no
                    // change event.
                    if (pt.Y >= boundingBox.Y + Margin && topIndex + row < itemList.Count)
                        selectedIndex = topIndex + row;
                    return true;
                case NativeMethods.WindowMessage.LeftButtonUp:
                    // The release is consumed only inside the box.
                    return ContainsPoint(pt);
                case NativeMethods.WindowMessage.MouseWheel:
                    // The wheel is consumed wherever it points, with the same clamp as ComboBox: a
                    // list no longer than the box stays at topIndex 0.
                    int rows = NativeMethods.HiWord(unchecked((uint)wParam.ToInt64())) / 120;
                    topIndex = Math.Max(0, Math.Min(itemList.Count - VisibleRows, topIndex - rows));
                    return true;
            }
            return false;
        }

        public override bool HandleKeyboard(NativeMethods.WindowMessage msg, IntPtr wParam, IntPtr lParam)
        {
            // An empty list ignores every key. With no selection, Up and Down both select item 0.
            if (msg != NativeMethods.WindowMessage.KeyDown || itemList.Count == 0)
                return false;
            switch (KeyOf(wParam))
            {
                case Keys.Up: selectedIndex = Math.Max(0, selectedIndex - 1); break;
                case Keys.Down: selectedIndex = Math.Min(itemList.Count - 1, selectedIndex + 1); break;
                case Keys.Home: selectedIndex = 0; break;
                case Keys.End: selectedIndex = itemList.Count - 1; break;
                default: return false;
            }
            // Scrolls so the newly selected row is visible.
            ShowSelected();
            return true;
        }

        public override void Render(Device device, float elapsedTime)
        {
            if (!visible)
                return;
            Element main = this[0];
            Element selection = this[1];
            parentDialog.DrawSprite(main, boundingBox, StateColor(main.TextureColor));
            int rowHeight = RowHeight(main);
            for (int i = topIndex; i < itemList.Count && i < topIndex + VisibleRows; i++)
            {
                // Rows sit Margin pixels inside the box; the text gets a further 2 px inset on
                // each side.
                Rectangle row = new Rectangle(boundingBox.X + Margin, boundingBox.Y + Margin + (i - topIndex) * rowHeight,
                    boundingBox.Width - 2 * Margin, rowHeight);
                if (i == selectedIndex)
                    parentDialog.DrawSprite(selection, row, StateColor(selection.TextureColor));
                row.Inflate(-2, 0);
                parentDialog.DrawText((itemList[i] as ListBoxItem).ItemText, main, row, false, StateColor(main.FontColor));
            }
        }
    }
}
