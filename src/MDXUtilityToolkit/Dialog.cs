using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace MDXUtilityToolkit
{
    /// <summary>
    /// An in-view dialog: controls drawn through the device of DialogResourceManager's global
    /// instance, and driven by the window messages handed to MessageProc. Control coordinates
    /// are relative to the dialog's location. Texture slot 0 holds the default control texture
    /// and font slot 0 the default font.
    /// </summary>
    public class Dialog
    {
        /// <summary>The blank placeholder image the controls are drawn from (beside the exe).</summary>
        public const string DefaultControlTexture = "UI\\DXUTControls.png";

        /// <summary>Dialogs refresh once when they render after this time (SetRefreshTime).</summary>
        public static double timeRefresh;
        /// <summary>The one control, of whichever dialog, that has the keyboard focus.</summary>
        protected internal static Control controlFocus;

        public MDXFramework MDXFramework;
        protected double timeLastRefresh;
        protected int dialogX, dialogY, width, height;
        protected bool hasCaption;
        protected string caption;
        protected int captionHeight = 18;
        protected Element captionElement;
        protected bool isDialogMinimized;
        protected Rectangle backgroundRect;
        protected ColorValue colorTopLeft, colorTopRight, colorBottomLeft, colorBottomRight;
        protected CustomVertex.TransformedColored[] vertices = new CustomVertex.TransformedColored[4];
        protected ArrayList controlList = new ArrayList();
        // Indices into DialogResourceManager's font and texture caches.
        protected ArrayList fontList = new ArrayList();
        protected ArrayList textureList = new ArrayList();
        // Elements copied into each new control, per control type.
        private Hashtable defaultElements = new Hashtable();
        private bool isUsingKeyboardInput;

        public Dialog(MDXFramework framework)
        {
            MDXFramework = framework;
            SetFont(0, "Arial", 14, FontWeight.Normal);
            SetTexture(0, DefaultControlTexture);
            InitializeDefaultElements();
            UpdateVertices();
        }

        public bool IsUsingKeyboardInput { get { return isUsingKeyboardInput; } set { isUsingKeyboardInput = value; } }
        public int Width { get { return width; } set { width = value; UpdateVertices(); } }
        public int Height { get { return height; } set { height = value; UpdateVertices(); } }
        public Point Location { get { return new Point(dialogX, dialogY); } }
        public int CaptionHeight { get { return captionHeight; } set { captionHeight = value; } }

        public static void SetRefreshTime(float time)
        {
            timeRefresh = time;
        }

        #region Fonts, textures and default elements
        public void SetFont(int index, string faceName, int height, FontWeight weight)
        {
            while (fontList.Count <= index)
                fontList.Add(-1);
            fontList[index] = DialogResourceManager.GetGlobalInstance().AddFont(faceName, height, weight);
        }

        public FontNode GetFont(int index)
        {
            // An element may name a font slot that was never set: it falls back to slot 0.
            if (index < 0 || index >= fontList.Count || (int)fontList[index] == -1)
                index = 0;
            return DialogResourceManager.GetGlobalInstance().GetFontNode((int)fontList[index]);
        }

        /// <summary>Reads the image fileName (relative to the exe's folder) into texture slot index.</summary>
        public void SetTexture(int index, string fileName)
        {
            while (textureList.Count <= index)
                textureList.Add(-1);
            textureList[index] = DialogResourceManager.GetGlobalInstance().AddTexture(fileName);
        }

        public TextureNode GetTexture(int index)
        {
            if (index < 0 || index >= textureList.Count || (int)textureList[index] == -1)
                index = 0;
            return DialogResourceManager.GetGlobalInstance().GetTextureNode((int)textureList[index]);
        }

        /// <summary>The element that new controls of this type copy; changing it changes later controls.</summary>
        public Element GetDefaultElement(ControlType type, int index)
        {
            ArrayList list = defaultElements[type] as ArrayList;
            return (list == null || index >= list.Count) ? null : list[index] as Element;
        }

        private Element NewElement(DrawTextFormat format, Color textureColor, Color fontColor)
        {
            TextureNode node = GetTexture(0);
            Element e = new Element();
            e.TextureIndex = 0;
            e.FontIndex = 0;
            e.textFormat = format;
            // The placeholder image is plain, so each element takes all of it and its colour
            // gives the look.
            e.textureRect = new Rectangle(0, 0, (int)node.Width, (int)node.Height);
            e.TextureColor = textureColor;
            e.FontColor = fontColor;
            return e;
        }

        private void InitializeDefaultElements()
        {
            DrawTextFormat centered = DrawTextFormat.Center | DrawTextFormat.VerticalCenter;
            DrawTextFormat left = DrawTextFormat.Left | DrawTextFormat.VerticalCenter;
            Color face = Color.FromArgb(200, 60, 80, 130);
            Color box = Color.FromArgb(200, 25, 25, 40);
            Color selection = Color.FromArgb(255, 70, 100, 170);

            captionElement = NewElement(left, Color.FromArgb(255, 10, 73, 179), Color.White);
            defaultElements[ControlType.StaticText] = new ArrayList(new Element[] {
                NewElement(centered, Color.Transparent, Color.White) });
            defaultElements[ControlType.Button] = new ArrayList(new Element[] {
                NewElement(centered, face, Color.White) });
            defaultElements[ControlType.CheckBox] = new ArrayList(new Element[] {
                NewElement(left, face, Color.White), NewElement(left, Color.FromArgb(255, 230, 230, 230), Color.White) });
            defaultElements[ControlType.ComboBox] = new ArrayList(new Element[] {
                NewElement(left, box, Color.White), NewElement(centered, face, Color.White),
                NewElement(left, Color.FromArgb(255, 30, 30, 50), Color.White), NewElement(left, selection, Color.White) });
            defaultElements[ControlType.EditBox] = new ArrayList(new Element[] {
                NewElement(left, box, Color.White) });
            defaultElements[ControlType.ListBox] = new ArrayList(new Element[] {
                NewElement(left, box, Color.White), NewElement(left, selection, Color.White) });
        }
        #endregion

        #region Adding controls
        private void AddControl(Control control, ControlType type, int id, int x, int y, int w, int h)
        {
            control.ID = id;
            ArrayList elements = new ArrayList();
            foreach (Element e in defaultElements[type] as ArrayList)
                elements.Add(e.Clone());
            control.SetElements(elements);
            control.SetBounds(x, y, w, h);
            controlList.Add(control);
        }

        public StaticText AddStatic(int id, string text, int x, int y, int w, int h)
        {
            StaticText control = new StaticText(this);
            control.SetText(text);
            AddControl(control, ControlType.StaticText, id, x, y, w, h);
            return control;
        }

        public Button AddButton(int id, string text, int x, int y, int w, int h)
        {
            return AddButton(id, text, x, y, w, h, Keys.None, false);
        }

        /// <summary>A button that hotKey also clicks; the default button gets the focus on Refresh when the dialog uses the keyboard.</summary>
        public Button AddButton(int id, string text, int x, int y, int w, int h, Keys hotKey, bool isDefault)
        {
            Button control = new Button(this);
            control.SetText(text);
            control.hotKey = hotKey;
            control.isDefault = isDefault;
            AddControl(control, ControlType.Button, id, x, y, w, h);
            return control;
        }

        public Checkbox AddCheckBox(int id, string text, int x, int y, int w, int h, bool isChecked)
        {
            Checkbox control = new Checkbox(this);
            control.SetText(text);
            control.IsChecked = isChecked;
            AddControl(control, ControlType.CheckBox, id, x, y, w, h);
            return control;
        }

        public ComboBox AddComboBox(int id, int x, int y, int w, int h)
        {
            ComboBox control = new ComboBox(this);
            AddControl(control, ControlType.ComboBox, id, x, y, w, h);
            return control;
        }

        public EditBox AddEditBox(int id, string text, int x, int y, int w, int h)
        {
            EditBox control = new EditBox(this);
            control.SetText(text, false);
            AddControl(control, ControlType.EditBox, id, x, y, w, h);
            return control;
        }

        public ListBox AddListBox(int id, int x, int y, int w, int h)
        {
            ListBox control = new ListBox(this);
            AddControl(control, ControlType.ListBox, id, x, y, w, h);
            return control;
        }
        #endregion

        #region Location, size and background
        public void SetLocation(int x, int y)
        {
            dialogX = x;
            dialogY = y;
            UpdateVertices();
        }

        public void SetSize(int w, int h)
        {
            width = w;
            height = h;
            UpdateVertices();
        }

        /// <summary>The size that holds every control: the furthest right and bottom edges.</summary>
        public Size GetPreferredSize()
        {
            Size size = Size.Empty;
            foreach (Control c in controlList)
            {
                size.Width = Math.Max(size.Width, c.boundingBox.Right);
                size.Height = Math.Max(size.Height, c.boundingBox.Bottom);
            }
            return size;
        }

        /// <summary>
        /// Screen rectangle the background quad covers instead of the dialog's own (e.g. the whole
        /// back buffer behind a centred page); an empty rectangle goes back to the dialog's.
        /// </summary>
        public void SetBackgroundRect(Rectangle rect)
        {
            backgroundRect = rect;
            UpdateVertices();
        }

        /// <summary>Corner colours of the background quad's gradient (transparent by default).</summary>
        public void SetBackgroundColors(ColorValue topLeft, ColorValue topRight, ColorValue bottomLeft, ColorValue bottomRight)
        {
            colorTopLeft = topLeft;
            colorTopRight = topRight;
            colorBottomLeft = bottomLeft;
            colorBottomRight = bottomRight;
            UpdateVertices();
        }

        /// <summary>The background quad, in triangle-strip order: top left, top right, bottom left, bottom right.</summary>
        protected void UpdateVertices()
        {
            Rectangle r = backgroundRect.IsEmpty ? new Rectangle(dialogX, dialogY, width, height) : backgroundRect;
            vertices[0] = new CustomVertex.TransformedColored(r.Left, r.Top, 0.5f, 1.0f, colorTopLeft.ToArgb());
            vertices[1] = new CustomVertex.TransformedColored(r.Right, r.Top, 0.5f, 1.0f, colorTopRight.ToArgb());
            vertices[2] = new CustomVertex.TransformedColored(r.Left, r.Bottom, 0.5f, 1.0f, colorBottomLeft.ToArgb());
            vertices[3] = new CustomVertex.TransformedColored(r.Right, r.Bottom, 0.5f, 1.0f, colorBottomRight.ToArgb());
        }
        #endregion

        #region Focus and refresh
        /// <summary>Moves the focus to control if it can take it.</summary>
        public static void RequestFocus(Control control)
        {
            if (controlFocus == control || !control.CanHaveFocus)
                return;
            ClearFocus();
            control.OnFocusIn();
            controlFocus = control;
        }

        public static void ClearFocus()
        {
            if (controlFocus != null)
                controlFocus.OnFocusOut();
            controlFocus = null;
        }

        /// <summary>
        /// Drops this dialog's focus and pressed or opened states; a dialog that uses the keyboard
        /// then gives the focus to its default control.
        /// </summary>
        public void Refresh()
        {
            if (controlFocus != null && controlFocus.Parent == this)
                ClearFocus();
            foreach (Control c in controlList)
                c.Refresh();
            if (isUsingKeyboardInput)
            {
                foreach (Control c in controlList)
                {
                    if (c.isDefault && c.CanHaveFocus)
                    {
                        RequestFocus(c);
                        break;
                    }
                }
            }
        }
        #endregion

        #region Messages
        /// <summary>The first visible, enabled control under pt (dialog coordinates), or null.</summary>
        protected Control GetControlAtPoint(Point pt)
        {
            foreach (Control c in controlList)
            {
                if (c.IsVisible && c.IsEnabled && c.ContainsPoint(pt))
                    return c;
            }
            return null;
        }

        /// <summary>
        /// Hands a window message to the controls. Keys and characters go to the focused control
        /// of this dialog, then key presses to the control with that hot key. Mouse messages
        /// (lParam: client x in the low word, y in the high word) go to the focused control, then
        /// to the control under the point; the wheel only to the focused control. A left click
        /// that no control takes removes this dialog's focus. Answers true when a control used
        /// the message.
        /// </summary>
        public bool MessageProc(IntPtr hWnd, NativeMethods.WindowMessage msg, IntPtr wParam, IntPtr lParam)
        {
            Control focus = controlFocus;
            if (focus != null && (focus.Parent != this || !focus.IsVisible || !focus.IsEnabled))
                focus = null;

            switch (msg)
            {
                case NativeMethods.WindowMessage.KeyDown:
                case NativeMethods.WindowMessage.KeyUp:
                case NativeMethods.WindowMessage.SystemKeyDown:
                case NativeMethods.WindowMessage.SystemKeyUp:
                case NativeMethods.WindowMessage.Character:
                    if (focus != null && focus.HandleKeyboard(msg, wParam, lParam))
                        return true;
                    if (msg == NativeMethods.WindowMessage.KeyDown)
                    {
                        Keys key = (Keys)(wParam.ToInt64() & 0xFFFF);
                        foreach (Control c in controlList)
                        {
                            if (c.hotKey != Keys.None && c.hotKey == key && c.IsVisible && c.IsEnabled)
                            {
                                c.OnHotKey();
                                return true;
                            }
                        }
                    }
                    return false;

                case NativeMethods.WindowMessage.MouseMove:
                case NativeMethods.WindowMessage.LeftButtonDown:
                case NativeMethods.WindowMessage.LeftButtonUp:
                case NativeMethods.WindowMessage.LeftButtonDoubleClick:
                case NativeMethods.WindowMessage.RightButtonDown:
                case NativeMethods.WindowMessage.RightButtonUp:
                case NativeMethods.WindowMessage.RightButtonDoubleClick:
                case NativeMethods.WindowMessage.MiddleButtonDown:
                case NativeMethods.WindowMessage.MiddleButtonUp:
                case NativeMethods.WindowMessage.MiddleButtonDoubleClick:
                case NativeMethods.WindowMessage.MouseWheel:
                    if (isDialogMinimized)
                        return false;
                    uint lp = unchecked((uint)lParam.ToInt64());
                    Point pt = new Point(NativeMethods.LoWord(lp) - dialogX, NativeMethods.HiWord(lp) - dialogY);
                    if (focus != null && focus.HandleMouse(msg, pt, wParam, lParam))
                        return true;
                    // The wheel's point is in screen coordinates: it goes to the focus alone.
                    if (msg == NativeMethods.WindowMessage.MouseWheel)
                        return false;
                    Control control = GetControlAtPoint(pt);
                    if (control != null && control != focus && control.HandleMouse(msg, pt, wParam, lParam))
                        return true;
                    if (msg == NativeMethods.WindowMessage.LeftButtonDown && focus != null)
                        ClearFocus();
                    return false;
            }
            return false;
        }
        #endregion

        #region Drawing
        /// <summary>Draws element's texture rectangle over rect (dialog coordinates), tinted by its TextureColor.</summary>
        public void DrawSprite(Element element, Rectangle rect)
        {
            DrawSprite(element, rect, element.TextureColor);
        }

        public void DrawSprite(Element element, Rectangle rect, Color color)
        {
            Sprite sprite = DialogResourceManager.GetGlobalInstance().Sprite;
            TextureNode node = GetTexture(element.TextureIndex);
            if (sprite == null || node.Texture == null || color.A == 0)
                return;
            rect.Offset(dialogX, dialogY);
            sprite.Draw2D(node.Texture, element.textureRect, new SizeF(rect.Width, rect.Height), rect.Location, color);
        }

        /// <summary>Draws text in rect (dialog coordinates) with the element's font, format and FontColor; shadow adds a dark copy one pixel down-right.</summary>
        public void DrawText(string text, Element element, Rectangle rect, bool shadow)
        {
            DrawText(text, element, rect, shadow, element.FontColor);
        }

        public void DrawText(string text, Element element, Rectangle rect, bool shadow, Color color)
        {
            Microsoft.DirectX.Direct3D.Font font = GetFont(element.FontIndex).Font;
            if (font == null || string.IsNullOrEmpty(text) || color.A == 0)
                return;
            Sprite sprite = DialogResourceManager.GetGlobalInstance().Sprite;
            rect.Offset(dialogX, dialogY);
            if (shadow)
            {
                Rectangle shadowRect = rect;
                shadowRect.Offset(1, 1);
                font.DrawText(sprite, text, shadowRect, element.textFormat, Color.FromArgb(color.A, 0, 0, 0));
            }
            font.DrawText(sprite, text, rect, element.textFormat, color);
        }

        /// <summary>
        /// Draws the background quad, the caption and the controls (the focused one last, so an
        /// open list covers what lies below it). Refreshes first if SetRefreshTime has moved past
        /// the last refresh. Draws nothing until DialogResourceManager has a device and a sprite.
        /// </summary>
        public void OnRender(float elapsedTime)
        {
            if (timeLastRefresh < timeRefresh)
            {
                timeLastRefresh = FrameworkTimer.GetTime();
                Refresh();
            }

            DialogResourceManager manager = DialogResourceManager.GetGlobalInstance();
            Device device = manager.Device;
            if (device == null || manager.Sprite == null)
                return;
            if (manager.StateBlock != null)
                manager.StateBlock.Capture();

            device.RenderState.AlphaBlendEnable = true;
            device.RenderState.SourceBlend = Blend.SourceAlpha;
            device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
            device.RenderState.AlphaTestEnable = false;
            device.TextureState[0].ColorOperation = TextureOperation.SelectArg2;
            device.TextureState[0].ColorArgument2 = TextureArgument.Diffuse;
            device.TextureState[0].AlphaOperation = TextureOperation.SelectArg1;
            device.TextureState[0].AlphaArgument1 = TextureArgument.Diffuse;
            device.RenderState.ZBufferEnable = false;
            device.VertexShader = null;
            device.PixelShader = null;

            if (!isDialogMinimized)
            {
                device.VertexFormat = CustomVertex.TransformedColored.Format;
                device.DrawUserPrimitives(PrimitiveType.TriangleStrip, 2, vertices);
            }

            device.TextureState[0].ColorOperation = TextureOperation.Modulate;
            device.TextureState[0].ColorArgument1 = TextureArgument.TextureColor;
            device.TextureState[0].ColorArgument2 = TextureArgument.Diffuse;
            device.TextureState[0].AlphaOperation = TextureOperation.Modulate;
            device.TextureState[0].AlphaArgument1 = TextureArgument.TextureColor;
            device.TextureState[0].AlphaArgument2 = TextureArgument.Diffuse;
            device.SamplerState[0].MinFilter = TextureFilter.Linear;
            device.SetTexture(0, GetTexture(0).Texture);

            manager.Sprite.Begin(SpriteFlags.AlphaBlend);
            if (hasCaption)
            {
                Rectangle rcCaption = new Rectangle(0, -captionHeight, width, captionHeight);
                DrawSprite(captionElement, rcCaption);
                rcCaption.Offset(5, 0);
                DrawText(caption + (isDialogMinimized ? " (Minimized)" : null), captionElement, rcCaption, true);
            }
            if (!isDialogMinimized)
            {
                foreach (Control c in controlList)
                {
                    if (c != controlFocus)
                        c.Render(device, elapsedTime);
                }
                if (controlFocus != null && controlFocus.Parent == this)
                    controlFocus.Render(device, elapsedTime);
            }
            manager.Sprite.End();

            if (manager.StateBlock != null)
                manager.StateBlock.Apply();
        }
        #endregion
    }
}
