/*
 * Runs the viewer inside the test process and checks what it does from the outside. Viewer builds
 * the same objects as the program's startup and binds Form1's non-public handlers by reflection.
 * It creates the window and an 800x600 device, pushes window messages straight into the window's
 * WndProc, and renders single frames into the back buffer. The tests combine this with
 * MapBuilder's generated maps, reflection reads of private state through Get, and a timer that
 * answers modal windows. After each sequence of keys and clicks they check view state, status
 * text, window title, preferences and counts of drawn pixels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using H2UtilityToolkit;
using MDXUtilityToolkit;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Prophet;
using Xunit;
using WM = MDXUtilityToolkit.NativeMethods.WindowMessage;

namespace Prophet.Tests
{
    /// <summary>
    /// The program as Form1.Main joins it (same calls, same order), minus Application.Run: frames
    /// are drawn with Render3DEnvironment and input arrives as window messages through the
    /// window's own WndProc.
    /// </summary>
    sealed class Viewer : IDisposable
    {
        /// <summary>
        /// Map owns both the preferences and the framework. Form and Fw are set from it in the
        /// constructor, and Dispose disposes only Map.
        /// </summary>
        public Map Map;
        public Form1 Form;
        public MDXFramework Fw;

        /// <summary>prefs: where Prefs.cfg is read and written instead of beside the test host.</summary>
        public Viewer(string prefs = null)
        {
            Map = new Map();
            // FileName is a public instance field, replaced on the Preferences object Map already
            // holds, before Form1 and the framework are built on it. Two Viewers given the same
            // path therefore share one Prefs.cfg.
            if (prefs != null) typeof(H2UtilityToolkit.Misc.Preferences).GetField("FileName").SetValue(Map.Prefs, prefs);
            Form = new Form1(Map);
            Fw = Map.MDXFrameWork;
            // ActualForm is set before any handler is hooked, so the framework already has the
            // form when its events first fire.
            Fw.ActualForm = Form;
            // Form1's device and window handlers are non-public, so each one is bound to this Form
            // instance through Handler.
            Fw.Disposing += Handler<EventHandler>("OnDestroyDevice");
            Fw.DeviceLost += Handler<EventHandler>("OnLostDevice");
            Fw.DeviceCreated += Handler<DeviceEventHandler>("OnCreateDevice");
            Fw.DeviceReset += Handler<DeviceEventHandler>("OnResetDevice");
            // Form1.OnMsgProc becomes the framework's window-procedure callback, the path by which
            // keys and clicks sent with Send reach the program.
            Fw.SetWndProcCallback(new WndProcCallback(Form.OnMsgProc));
            Fw.SetCallbackInterface(Form);
            Fw.SetCursorSettings(true, true);
            Form.InitializeApplication();
            // InitializeApplication runs before Initialize, and CreateWindow before the WindowForm
            // handlers are attached, matching the startup order.
            Fw.Initialize(true, true, false);
            Fw.CreateWindow("Prophet - By Lumen");
            Fw.WindowForm.StartPosition = FormStartPosition.CenterScreen;
            Fw.WindowForm.KeyDown += Handler<KeyEventHandler>("OnKeyEvent");
            Fw.WindowForm.FormClosed += Handler<FormClosedEventHandler>("OnFormClosed");
            // The device is created last, windowed at 800x600, with Form as the object that is
            // asked to accept and adjust the device settings.
            Fw.CreateDevice(0, true, 800, 600, Form);
        }

        /// <summary>
        /// Looks up a non-public instance method of Form1 by name and binds it to Form as a
        /// delegate of type T. If no such method exists, GetMethod yields null and CreateDelegate
        /// throws, so a renamed handler fails the constructor instead of leaving an event unhooked.
        /// </summary>
        T Handler<T>(string name) where T : class
        {
            return Delegate.CreateDelegate(typeof(T), Form, typeof(Form1).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)) as T;
        }

        /// <summary>
        /// Reads a property or field of any visibility by walking from the runtime type up the
        /// base-type chain. At each level a property is tried before a field, and a member on a
        /// derived type hides a same-named one on a base type. Throws MissingMemberException,
        /// naming the runtime type, when no level has the member.
        /// </summary>
        public static object Get(object o, string name)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                // With DeclaredOnly and NonPublic, reflection returns a type's private members
                // only when that exact type is asked, which is why every base type is queried
                // separately.
                const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                PropertyInfo p = t.GetProperty(name, all);
                if (p != null) return p.GetValue(o);
                FieldInfo f = t.GetField(name, all);
                if (f != null) return f.GetValue(o);
            }
            throw new MissingMemberException(o.GetType().Name, name);
        }

        /// <summary>
        /// Form.WndProc is protected. Invoking it through reflection still dispatches to the
        /// runtime type's override, so a message takes the same route as one delivered by the
        /// message loop, but synchronously on the calling thread.
        /// </summary>
        static readonly MethodInfo wndProc = typeof(Form).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);

        public void Send(WM msg, int wParam, int lParam)
        {
            // The message is handled before Send returns, so a test can assert on its effects
            // right away without pumping messages.
            wndProc.Invoke(Fw.WindowForm, new object[] { Message.Create(Fw.WindowForm.Handle, (int)msg, (IntPtr)wParam, (IntPtr)lParam) });
        }

        public void Key(Keys key)
        {
            // A press and release with lParam 0: no repeat count or scan code is given.
            Send(WM.KeyDown, (int)key, 0);
            Send(WM.KeyUp, (int)key, 0);
        }

        public void Click(int x, int y)
        {
            // lParam packs y into the high word and x into the low word; for example, Click(230,
            // 40) sends (40 << 16) | 230 = 2621670. wParam is 1 (left button held) on the down
            // message and 0 on the up message.
            Send(WM.LeftButtonDown, 1, (y << 16) | (x & 0xFFFF));
            Send(WM.LeftButtonUp, 0, (y << 16) | (x & 0xFFFF));
        }

        /// <summary>A key (or act), then the file dialog it opens is answered with the path like a user would.</summary>
        public void Open(string path, Keys key = Keys.Space, Action act = null)
        {
            // Space is the default because any key opens the file dialog from the start screen.
            // act replaces the key when another control, such as a "..." button, opens the dialog.
            Answer(act ?? (() => Key(key)), "Open", path);
        }

        /// <summary>Does act; the window it opens (a file dialog, or with no path a message box) is
        /// answered like a user would: the path typed in, the file type (1-based) chosen, the button
        /// pressed. True when it was answered.</summary>
        public bool Answer(Action act, string button, string path = null, int type = 0)
        {
            // The window that act opens is modal, so act blocks until it closes. This Windows
            // Forms timer ticks on the same thread inside that modal loop every 100 ms, scanning
            // the forms in Application.OpenForms other than the viewer window.
            bool answered = false;
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f != Fw.WindowForm).ToList())
                {
                    // The file-name box is the first editable ComboBox (DropDown style). The
                    // file-type box is told apart by its DropDownList style.
                    System.Windows.Forms.ComboBox fileNameBox = All(f).OfType<System.Windows.Forms.ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown);
                    System.Windows.Forms.Button answerButton = All(f).OfType<System.Windows.Forms.Button>().FirstOrDefault(b => b.Text.Replace("&", "") == button);
                    // A form without the wanted button, or without a name box when a path has to
                    // be typed, is skipped. The timer keeps running and checks again on the next
                    // tick.
                    if ((fileNameBox == null && path != null) || answerButton == null) continue;
                    // The timer is stopped before the click that closes the window, so no later
                    // tick tries to answer a second time.
                    timer.Stop();
                    if (path != null) fileNameBox.Text = path;
                    // type is 1-based: type 2 selects index 1. First throws when the form has no
                    // DropDownList box.
                    if (type > 0) All(f).OfType<System.Windows.Forms.ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDownList).SelectedIndex = type - 1;
                    answerButton.PerformClick();
                    answered = true;
                }
            };
            timer.Start();
            // The timer only ticks while messages are pumped. If act opens nothing modal, no tick
            // runs and Answer returns false.
            act();
            // Disposing stops the timer, so it cannot fire during a later test's message pumping.
            timer.Dispose();
            return answered;
        }

        /// <summary>
        /// Yields every descendant in pre-order: each control comes before its own children, found
        /// by recursing one level per nesting depth.
        /// </summary>
        static IEnumerable<System.Windows.Forms.Control> All(System.Windows.Forms.Control c)
        {
            foreach (System.Windows.Forms.Control x in c.Controls)
                foreach (System.Windows.Forms.Control y in new[] { x }.Concat(All(x)))
                    yield return y;
        }

        /// <summary>
        /// Renders exactly one frame and returns the device's back buffer as it stands after that
        /// render.
        /// </summary>
        public Bitmap Frame()
        {
            Fw.Render3DEnvironment();
            return Fw.Device.BackBuffer;
        }

        /// <summary>Pixels in the rectangle that are not the clear colour.</summary>
        public int Drawn(Rectangle r, Func<Color, bool> match = null)
        {
            // A fresh frame is rendered on every call, so any state change since the last call
            // shows up in the count.
            Bitmap b = Frame();
            int n = 0;
            for (int y = r.Top; y < r.Bottom; y++)
                for (int x = r.Left; x < r.Right; x++)
                {
                    Color c = b.GetPixel(x, y);
                    // With no predicate, the alpha byte is masked off and the pixel is compared
                    // with the clear colour. Left and Top are inclusive and Right and Bottom
                    // exclusive: Rectangle(5, 36, 200, 14) scans x 5..204 and y 36..49, 2800
                    // pixels.
                    if (match != null ? match(c) : (c.ToArgb() & 0xFFFFFF) != 0x2D32AA) n++;
                }
            return n;
        }

        /// <summary>
        /// Form1's StatusText, read through Get.
        /// </summary>
        public string Status { get { return (string)Get(Form, "StatusText"); } }

        public void Dispose()
        {
            // Form and Fw are not disposed here; only Map is.
            Map.Dispose();
        }
    }

    /// <summary>
    /// Tests in one xUnit collection run one after another, so no two viewers or devices exist at
    /// the same time.
    /// </summary>
    [Collection("GUI")]
    public class ViewerTests
    {
        /// <summary>The builder's map, with its shared map named in the preferences (no dialog asks for it).</summary>
        static string SampleMap(Viewer v, bool twoBsps = false)
        {
            // The shared map is rebuilt and named in the preferences first, so loading the main
            // map never stops to ask for it.
            v.Map.Prefs.MPSharedFilename = MapBuilder.BuildSharedMap(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "viewer_shared.map"));
            // The two-BSP map goes to its own file, so it can sit beside viewer.map.
            return MapBuilder.Build(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, twoBsps ? "viewer2.map" : "viewer.map"), twoBsps);
        }

        /// <summary>Makes the BSP of the map at path fail to load for viewing (its chunk count becomes -1).</summary>
        static string Unloadable(string path)
        {
            // OpenWrite keeps the file's length and overwrites only these four bytes in place. The
            // path is returned so it can go straight into Open.
            using (System.IO.FileStream fs = System.IO.File.OpenWrite(path))
            {
                fs.Position = MapBuilder.BspMetaOffset + 172;
                fs.Write(BitConverter.GetBytes(-1), 0, 4);
            }
            return path;
        }

        /// <summary>
        /// Opens the sample map and asserts that viewing began. It then renders one frame, so state
        /// that drawing updates, such as InFrustum used by Geometry, matches the camera.
        /// </summary>
        static Viewer Viewing()
        {
            Viewer v = new Viewer();
            v.Open(SampleMap(v));
            Assert.Equal(ViewerState.Viewing, Viewer.Get(v.Form, "ViewState"));
            v.Frame();
            return v;
        }

        /// <summary>Where a click lands on geometry (the program's own pick ray), right of the shader panel.</summary>
        static Point Geometry(Viewer v)
        {
            // Scans a 20-pixel grid, x 230..610 and y 20..580: 20 columns by 29 rows, 580 points.
            // Each point is tested against every chunk in the frustum with an identity world
            // matrix, and the first point that hits a subset is returned.
            for (int y = 20; y < 600; y += 20)
                for (int x = 230; x < 620; x += 20)
                    foreach (var chunk in v.Map.SBSP.RawBSPChunks.Where(c => c.InFrustum))
                    {
                        int subset; float dist;
                        // A subset of -1 means the ray missed the mesh.
                        v.Form.MeshSubsetClicked(x, y, chunk.Mesh, Matrix.Identity, out subset, out dist);
                        if (subset != -1) return new Point(x, y);
                    }
            throw new Xunit.Sdk.XunitException("no geometry in view");
        }

        [Fact]
        public void MainOpensTheWindowShowsTheHudAndEscQuits()
        {
            int exitCode = -1;
            // Main runs the real message loop on its own STA thread, as Windows Forms requires,
            // while this thread polls for the window.
            Thread main = new Thread(() => exitCode = (int)typeof(Form1).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null));
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            Form window = null;
            // Polls for up to 200 × 50 ms = 10 s for a visible window whose title starts with
            // "Prophet".
            for (int i = 0; i < 200 && window == null; i++)
            {
                Thread.Sleep(50);
                window = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text.StartsWith("Prophet"));
            }
            Assert.NotNull(window);
            // Gives the loop time to draw frames before the back buffer is read.
            Thread.Sleep(300);
            Size client = Size.Empty;
            string status = null;
            string[] hud = null;
            bool hudDrawn = false;
            try
            {
                // The window and the device belong to the Main thread, so all reads are marshalled
                // there with Invoke.
                window.Invoke((MethodInvoker)delegate
                {
                    client = window.ClientSize;
                    MDXFramework fw = (MDXFramework)Viewer.Get(window, "framework");
                    status = (string)Viewer.Get(fw.ActualForm, "StatusText");
                    // The HUD's control texts, in the order they are stored in its controlList.
                    hud = ((System.Collections.IEnumerable)Viewer.Get(Viewer.Get(fw.ActualForm, "Hud"), "controlList")).Cast<object>().Select(c => (string)Viewer.Get(c, "textData")).ToArray();
                    Bitmap back = fw.Device.BackBuffer;
                    // Row y = 21, x 640..789 of the 800-wide frame, where the HUD buttons sit. Any
                    // pixel that is not the clear colour counts as drawn.
                    hudDrawn = Enumerable.Range(640, 150).Any(x => (back.GetPixel(x, 21).ToArgb() & 0xFFFFFF) != 0x2D32AA);
                });
            }
            finally
            {
                // Escape goes through the framework's OnMsgProc inside finally, so Main's thread
                // is told to quit even when a read above throws.
                window.Invoke((MethodInvoker)delegate { ((MDXFramework)Viewer.Get(window, "framework")).OnMsgProc(window.Handle, WM.KeyDown, (IntPtr)(int)Keys.Escape, IntPtr.Zero); });
            }
            // The asserts follow the join, so a failing one never leaves the window running;
            // exitCode is what Main returned.
            Assert.True(main.Join(10000));
            Assert.Equal(new Size(800, 600), client);
            Assert.Equal("Press any key to begin", status);
            Assert.Equal(new[] { "Toggle full screen", "Change Device (F2)", "Preferences (F3)" }, hud);
            Assert.True(hudDrawn);
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void AnyKeyOpensTheMapAndTitlesTheWindow()
        {
            using (Viewer v = new Viewer())
            {
                // This is the status before any key has been pressed.
                Assert.Equal("Press any key to begin", v.Status);
                // Status line (white) under the two yellow stats lines.
                Assert.True(v.Drawn(new Rectangle(5, 36, 200, 14), c => c.R > 200 && c.G > 200 && c.B > 200) > 0);
                string path = SampleMap(v);
                v.Open(path);
                Assert.Equal(ViewerState.Viewing, Viewer.Get(v.Form, "ViewState"));
                // The title puts the map path in brackets after the program name.
                Assert.Equal("Prophet - [" + path + "]", v.Fw.WindowForm.Text);
                v.Frame();
                Assert.Contains(v.Map.SBSP.RawBSPChunks, c => c.InFrustum);
                // The camera was placed to look at the new BSP: its middle is under the screen's.
                int subset; float dist;
                v.Form.MeshSubsetClicked(400, 300, v.Map.SBSP.RawBSPChunks[0].Mesh, Matrix.Identity, out subset, out dist);
                Assert.NotEqual(-1, subset);
            }
        }

        [Fact]
        public void ANonMapOrAMapWithoutSbspSaysSoAndAnyKeyRetries()
        {
            using (Viewer v = new Viewer())
            {
                string junk = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "junk.map");
                // Sixty-four zero bytes, which the loader rejects with the "Error!" status.
                System.IO.File.WriteAllBytes(junk, new byte[64]);
                v.Open(junk);
                Assert.StartsWith("Error!\n\"", v.Status);
                Assert.EndsWith("Press any key to retry", v.Status);
                // This map loads, but its BSP does not, which gives the same error path.
                v.Open(Unloadable(SampleMap(v)));
                Assert.StartsWith("Error!\n\"", v.Status);
                // The builder's map, its one sbsp tag given another class by the program's own Tags.Write.
                string none = MapBuilder.Build(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nobsp.map"));
                using (Map m = new Map())
                {
                    m.Load(none);
                    // After the class change no tag has the sbsp type, so the viewer gets as far
                    // as the tag list and reports that none was found.
                    m.Tags.TagsList[MapBuilder.Bsp].Type = "xbsp";
                    m.Tags.Write(MapBuilder.Bsp);
                }
                v.Open(none);
                Assert.Equal("No sbsp tags found!\nPress any key to retry", v.Status);
                // An error leaves the title without a path.
                Assert.Equal("Prophet", v.Fw.WindowForm.Text);
                // A good map after three failures still opens, so an error never blocks a later
                // retry.
                v.Open(SampleMap(v));
                Assert.Equal(ViewerState.Viewing, Viewer.Get(v.Form, "ViewState"));
            }
        }

        /// <summary>Records what CreateDevice asks, and refuses the hardware device.</summary>
        class Creation : IDeviceCreation
        {
            /// <summary>
            /// Set by the test so each callback can record whether a device already exists when it
            /// is asked.
            /// </summary>
            public MDXFramework Fw;
            public List<string> Calls = new List<string>();
            public bool IsDeviceAcceptable(Caps caps, Format adapterFormat, Format backBufferFormat, bool windowed)
            {
                // Accepts only the reference device type, so the hardware device is refused and
                // CreateDevice has to fall back.
                Calls.Add("acceptable " + caps.DeviceType + " " + (Fw.Device == null));
                return caps.DeviceType == DeviceType.Reference;
            }
            public void ModifyDeviceSettings(DeviceSettings settings, Caps caps)
            {
                Calls.Add("modify " + settings.DeviceType + " " + (Fw.Device == null));
                // Forces software vertex processing; the test checks that this survives into the
                // device settings.
                settings.BehaviorFlags = CreateFlags.SoftwareVertexProcessing;
            }
        }

        [Fact]
        public void CreateDeviceAsksFirstFallsBackToReferenceAndReadsTheCommandLine()
        {
            using (Map map = new Map())
            {
                MDXFramework fw = map.MDXFrameWork;
                // ParseCommandLine is private. The test expects "-WIDTH:640" and "-height:480" to
                // set the size despite their case, and "-height:x" and "-other" to leave it
                // unchanged, which the 640x480 back buffer confirms even though 800x600 is passed
                // below.
                typeof(MDXFramework).GetMethod("ParseCommandLine", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(fw, new object[] { new[] { "Prophet.exe", "-WIDTH:640", "-height:480", "-height:x", "-other" } });
                Creation c = new Creation { Fw = fw };
                // The window is created before the device, as in Viewer's constructor.
                fw.CreateWindow("t");
                fw.CreateDevice(0, true, 800, 600, c);
                // Hardware is asked first and refused, Reference is accepted, and only then are
                // settings modified, all before any device exists.
                Assert.Equal(new[] { "acceptable Hardware True", "acceptable Reference True", "modify Reference True" }, c.Calls);
                Assert.Equal(DeviceType.Reference, fw.DeviceSettings.DeviceType);
                Assert.Equal(CreateFlags.SoftwareVertexProcessing, fw.DeviceSettings.BehaviorFlags);
                Assert.Equal(new Size(640, 480), fw.Device.BackBuffer.Size);
            }
        }

        [Fact]
        public void CtrlOOpensAMapWhoseBspsAreListedEnterViewsTheChosenQAndBackspaceReturn()
        {
            using (Viewer v = Viewing())
            {
                string two = SampleMap(v, true);
                using (Map m = new Map())
                {
                    m.Load(two);
                    // The second map's opaque shader gets a path of its own, so finding it in the
                    // shader list proves the second BSP's shaders were loaded.
                    m.Tags.TagsList[MapBuilder.ShadOpaque].Path = "shaders\\test\\OPAQUE";
                    m.Tags.Write(MapBuilder.ShadOpaque);
                }
                // Ctrl+O opens a map while one is already being viewed.
                v.Open(two, Keys.Control | Keys.O);
                Assert.Equal(ViewerState.SelectorScreen, Viewer.Get(v.Form, "ViewState"));
                MDXUtilityToolkit.ListBox list = (MDXUtilityToolkit.ListBox)Viewer.Get(v.Form, "BspPathsList");
                Assert.Equal(new[] { MapBuilder.Paths[MapBuilder.Bsp], MapBuilder.Paths[MapBuilder.Last] }, list.itemList.Cast<ListBoxItem>().Select(i => i.ItemText));
                // The list's bounding box is relative to its dialog, so it is offset by the
                // dialog's location to get window pixels.
                Rectangle box = (Rectangle)Viewer.Get(list, "boundingBox");
                box.Offset((Point)Viewer.Get(Viewer.Get(v.Form, "BspPathsDialog"), "Location"));
                Assert.True(v.Drawn(box) > box.Width * box.Height / 2);
                // The map viewed before is gone: Backspace goes back to the start.
                v.Key(Keys.Back);
                Assert.Equal(ViewerState.Started, Viewer.Get(v.Form, "ViewState"));

                // From the start screen, Space opens the map again.
                v.Open(two);
                // A click on the first row gives the list the focus; Down selects the second.
                Click(v, Viewer.Get(v.Form, "BspPathsDialog"), list, 6);
                v.Key(Keys.Down);
                v.Key(Keys.Enter);
                Assert.Equal(ViewerState.Viewing, Viewer.Get(v.Form, "ViewState"));
                // BSPIndex 1 is the second entry, the one chosen with Down.
                Assert.Equal(1, v.Map.SBSP.BSPIndex);
                Assert.Contains("shaders\\test\\OPAQUE", ((MDXUtilityToolkit.ComboBox)Viewer.Get(v.Form.ShaderEditPanel, "shaderComboBox")).itemList.Cast<ComboBoxItem>().Select(i => i.ItemText));
                Assert.Equal("Prophet - [" + two + "]", v.Fw.WindowForm.Text);
                v.Frame();
                Assert.Contains(v.Map.SBSP.RawBSPChunks, c => c.InFrustum);
                // Q returns to the selector. Backspace now goes back to Viewing, because a map is
                // being viewed.
                v.Key(Keys.Q);
                Assert.Equal(ViewerState.SelectorScreen, Viewer.Get(v.Form, "ViewState"));
                v.Key(Keys.Back);
                Assert.Equal(ViewerState.Viewing, Viewer.Get(v.Form, "ViewState"));
                // A chosen BSP that fails to load: the error is shown and frames are drawn again.
                v.Key(Keys.Q);
                // The file is damaged on disk after the selector has opened, and Enter loads the
                // chosen BSP from it.
                Unloadable(two);
                v.Key(Keys.Enter);
                Assert.StartsWith("Error!\n\"", v.Status);
                // Clearing to black first means the clear colour at the centre can only come from
                // a newly rendered frame.
                using (Graphics g = Graphics.FromImage(v.Fw.Device.BackBuffer)) g.Clear(Color.Black);
                Assert.Equal(0x2D32AA, v.Frame().GetPixel(400, 300).ToArgb() & 0xFFFFFF);
            }
        }

        [Fact]
        public void F1TogglesHelpAndPlusMinusChangeSpeed()
        {
            using (Viewer v = Viewing())
            {
                // Orange pixels mark the help text.
                Func<Color, bool> orange = c => c.R > 200 && c.G > 100 && c.G < 180 && c.B < 60;
                // A band near the bottom of the 600-pixel frame: y 495..569 and x 10..309.
                Rectangle help = new Rectangle(10, 600 - 105, 300, 75);
                Assert.True(v.Drawn(help, orange) > 0);
                v.Key(Keys.F1);
                Assert.Equal(0, v.Drawn(help, orange));
                v.Key(Keys.F1);
                Assert.True(v.Drawn(help, orange) > 0);

                v.Key(Keys.Oemplus);
                v.Key(Keys.Oemplus);
                v.Key(Keys.OemMinus);
                // Compared to three decimal places after two increases and one decrease.
                Assert.Equal(1.02f, ((FlyCamera)Viewer.Get(v.Form, "Camera")).Speed, 3);
                Assert.Contains("1.02", (string)Viewer.Get(v.Form, "Change_camera_speed_string"));
            }
        }

        [Fact]
        public void ClickHighlightsTheShaderAndClickAgainClears()
        {
            using (Viewer v = Viewing())
            {
                Point p = Geometry(v);
                v.Click(p.X, p.Y);
                // The first click selects subsets of a clicked chunk and shows the shader panel.
                Assert.Contains(v.Map.SBSP.RawBSPChunks, c => c.IsClickedObject && c.SelectedSubsets.Count > 0);
                Assert.True(v.Form.ShaderEditPanel.Visible);
                // A second click on the same point clears the selection and hides the panel.
                v.Click(p.X, p.Y);
                Assert.DoesNotContain(v.Map.SBSP.RawBSPChunks, c => c.IsClickedObject || c.SelectedSubsets.Count > 0);
                Assert.False(v.Form.ShaderEditPanel.Visible);
            }
        }

        [Fact]
        public void KeysAndMouseDragMoveTheCamera()
        {
            using (Viewer v = Viewing())
            {
                FlyCamera cam = (FlyCamera)Viewer.Get(v.Form, "Camera");
                Matrix before = cam.ViewMatrix;
                // W is held across a frame, and the sleep lets time pass before that frame is
                // rendered.
                v.Send(WM.KeyDown, (int)Keys.W, 0);
                Thread.Sleep(50);
                v.Frame();
                v.Send(WM.KeyUp, (int)Keys.W, 0);
                // M43 is the z part of the translation in a Direct3D view matrix, so it changes
                // when the camera moves along its view direction.
                Assert.NotEqual(before.M43, cam.ViewMatrix.M43);
                before = cam.ViewMatrix;
                // A move with no buttons sets the start point. The next move has wParam 2 (right
                // button held) and drags 60 pixels along x, which turns the camera and changes
                // M11.
                v.Send(WM.MouseMove, 0, (100 << 16) | 100);
                v.Send(WM.MouseMove, 2, (100 << 16) | 160);
                v.Frame();
                Assert.NotEqual(before.M11, cam.ViewMatrix.M11);
            }
        }

        /// <summary>The control of a dialog the framework owns, clicked at its centre.</summary>
        static void ClickOn(Viewer v, object owner, string buttonText)
        {
            // The page keeps its controls in a dialog object. Only a Button or Checkbox whose text
            // matches exactly is clicked, and the first match wins.
            object dialog = Viewer.Get(owner, "dialog");
            foreach (object c in (System.Collections.IEnumerable)Viewer.Get(dialog, "controlList"))
            {
                if (!(c is MDXUtilityToolkit.Button) && !(c is MDXUtilityToolkit.Checkbox)) continue;
                if ((string)Viewer.Get(c, "textData") != buttonText) continue;
                Click(v, dialog, c);
                return;
            }
            throw new Xunit.Sdk.XunitException("no control " + buttonText);
        }

        /// <summary>A click on a dialog's control: at its centre, or top pixels below its top edge.</summary>
        static void Click(Viewer v, object dialog, object control, int top = -1)
        {
            // boundingBox is relative to the dialog, so the dialog's Location is added. For
            // example, a box at (10, 20, 100, 30) in a dialog at (300, 200) is clicked at (360,
            // 235).
            Point at = (Point)Viewer.Get(dialog, "Location");
            Rectangle r = (Rectangle)Viewer.Get(control, "boundingBox");
            v.Click(at.X + r.X + r.Width / 2, at.Y + r.Y + (top < 0 ? r.Height / 2 : top));
        }

        [Fact]
        public void F3ShowsPreferencesOkStoresCancelDrops()
        {
            using (Viewer v = new Viewer())
            {
                object prefs = Viewer.Get(v.Fw, "prefsDialog");
                bool before = v.Map.Prefs.BSP_LoadShaders;
                v.Key(Keys.F3);
                // F3 switches the framework to the preferences page.
                Assert.Equal(RenderingPages.Preferences, v.Fw.RenderPage);
                Assert.True(v.Drawn(new Rectangle(300, 250, 200, 100)) > 0);
                ClickOn(v, prefs, "Load Shaders");
                ClickOn(v, prefs, "Cancel");
                Assert.Equal(RenderingPages.Default, v.Fw.RenderPage);
                // Cancel drops the ticked box, so the stored preference is unchanged.
                Assert.Equal(before, v.Map.Prefs.BSP_LoadShaders);

                v.Key(Keys.F3);
                ClickOn(v, prefs, "Load Shaders");
                // Unticking Load Permutations (its handler is hooked when the framework hands
                // the page the device) disables and unticks its two options.
                ClickOn(v, prefs, "Load Permutations");
                MDXUtilityToolkit.Checkbox permShaders = (MDXUtilityToolkit.Checkbox)Viewer.Get(prefs, "Perms_LoadShaders");
                Assert.False(permShaders.IsChecked || permShaders.IsEnabled);
                ClickOn(v, prefs, "OK");
                Assert.Equal(RenderingPages.Default, v.Fw.RenderPage);
                Assert.Equal(!before, v.Map.Prefs.BSP_LoadShaders);
                // OK stores the changes, including the two permutation options that were unticked.
                Assert.False(v.Map.Prefs.Perms_Load || v.Map.Prefs.Perms_LoadShaders);
            }
        }

        [Fact]
        public void ExternalMapsPageStoresTypedAndPickedPathsAndPrefsCfgOutlivesTheWindow()
        {
            string cfg = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "viewer_prefs.cfg");
            // Deleting the file first means the second Viewer can only read what the first one
            // wrote.
            System.IO.File.Delete(cfg);
            string picked = MapBuilder.BuildSharedMap(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "viewer_mainmenu.map"));
            using (Viewer v = new Viewer(cfg))
            {
                H2UtilityToolkit.Misc.Preferences p = v.Map.Prefs;
                // Set before F3, so the page's edit boxes show these values.
                p.MainMenuFileName = "a.map"; p.MPSharedFilename = "b"; p.SPSharedFileName = "c.map";
                object prefs = Viewer.Get(v.Fw, "prefsDialog");
                v.Key(Keys.F3);
                // "External Maps", the combo box's second item.
                Click(v, Viewer.Get(prefs, "dialog"), Viewer.Get(prefs, "prefsComboBox"));
                // Down moves the combo box from its first item to the second.
                v.Key(Keys.Down);
                EditBox[] boxes = new[] { "mainmenuTextBox", "mpsharedTextBox", "spsharedTextBox" }.Select(n => (EditBox)Viewer.Get(prefs, n)).ToArray();
                Assert.True(boxes.All(b => b.IsVisible) && !((MDXUtilityToolkit.Checkbox)Viewer.Get(prefs, "BSP_LoadShaders")).IsVisible);
                Assert.Equal(new[] { "a.map", "b", "c.map" }, boxes.Select(b => b.Text));
                // The click focuses the second box, and the character messages append ".map" to
                // its text "b".
                Click(v, Viewer.Get(prefs, "dialog"), boxes[1]);
                foreach (char c in ".map") v.Send(WM.Character, c, 0);
                // The first "..." picks the main menu map with the file dialog.
                v.Open(picked, act: () => ClickOn(v, prefs, "..."));
                Assert.Equal(picked, boxes[0].Text);
                ClickOn(v, prefs, "OK");
                Assert.Equal(new[] { picked, "b.map" }, new[] { p.MainMenuFileName, p.MPSharedFilename });
                // Closing the window runs Form1's OnFormClosed handler, hooked in the constructor,
                // before the second Viewer reads Prefs.cfg.
                v.Fw.WindowForm.Close();
            }
            // The next start reads Prefs.cfg.
            using (Viewer v = new Viewer(cfg))
                Assert.Equal(new[] { picked, "b.map", "c.map" }, new[] { v.Map.Prefs.MainMenuFileName, v.Map.Prefs.MPSharedFilename, v.Map.Prefs.SPSharedFileName });
        }

        [Fact]
        public void F2OkAppliesTheSizeAndCancelKeepsIt()
        {
            using (Viewer v = new Viewer())
            {
                object page = Viewer.Get(v.Fw, "deviceSettingsDialog");
                int resets = 0;
                // Counts device resets, to check that Cancel applies nothing and OK resets once.
                v.Fw.DeviceReset += (s, e) => resets++;
                v.Key(Keys.F2);
                Assert.Equal(RenderingPages.DeviceSettings, v.Fw.RenderPage);
                MDXUtilityToolkit.ComboBox sizes = (MDXUtilityToolkit.ComboBox)Viewer.Get(page, "sizeComboBox");
                // The first listed size is chosen both times.
                sizes.SetSelected(0);
                ClickOn(v, page, "Cancel");
                Assert.Equal(RenderingPages.Default, v.Fw.RenderPage);
                Assert.Equal(0, resets);
                // After Cancel the back buffer keeps its 800-pixel width.
                Assert.Equal(800, v.Fw.BackBufferSurfaceDescription.Width);

                v.Key(Keys.F2);
                sizes.SetSelected(0);
                Size chosen = (Size)sizes.GetSelectedData();
                ClickOn(v, page, "OK");
                Assert.Equal(1, resets);
                Assert.Equal(chosen, new Size(v.Fw.BackBufferSurfaceDescription.Width, v.Fw.BackBufferSurfaceDescription.Height));
                Assert.Equal(chosen, v.Fw.Device.BackBuffer.Size);
                // Form1.OnResetDevice moved the HUD to the new right edge.
                Assert.Equal(chosen.Width - 170, ((Point)Viewer.Get(Viewer.Get(v.Form, "Hud"), "Location")).X);
            }
        }

        [Fact]
        public void AltEnterAndTheHudButtonToggleFullScreen()
        {
            using (Viewer v = new Viewer())
            {
                // Bit 29 of lParam is the context code set when Alt is held, so this is Alt+Enter.
                v.Send(WM.SystemKeyDown, (int)Keys.Return, 1 << 29);
                Assert.False(v.Fw.DeviceSettings.presentParams.Windowed);
                Assert.Equal(FormBorderStyle.None, v.Fw.WindowForm.FormBorderStyle);
                // Full screen takes the first adapter's current display mode as its size.
                Size screen = new Size(Manager.Adapters[0].CurrentDisplayMode.Width, Manager.Adapters[0].CurrentDisplayMode.Height);
                Assert.Equal(screen, v.Fw.Device.BackBuffer.Size);

                // "Toggle full screen", the HUD's first button, at the new right edge.
                v.Frame();
                v.Click(screen.Width - 170 + 35 + 60, 10 + 11);
                Assert.True(v.Fw.DeviceSettings.presentParams.Windowed);
                Assert.Equal(FormBorderStyle.Sizable, v.Fw.WindowForm.FormBorderStyle);
                // Returning to windowed mode restores the 800x600 back buffer.
                Assert.Equal(new Size(800, 600), v.Fw.Device.BackBuffer.Size);
            }
        }
    }
}
