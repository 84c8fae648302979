/*
 * Runs a pixel-art handheld console in a movable window, open only in the world scene and toggled
 * by an icon or a hotkey. In play mode it draws a header, a shell and a screen that runs the
 * loaded cart. In edit mode it shows a code editor for that cart. Each Update reads the mouse,
 * then the keys, for the current mode, then ticks the cart's Runner within a time budget, then
 * checks the autosave deadline. OnGUI lays out the panel every event and, on repaint, rebuilds and
 * uploads each texture only when a packed key of what it shows has changed. _cart is the open
 * cart, _runner runs a clone of it, and _editCart records which cart the editor's text was loaded
 * from, so SyncCode only copies text back into the cart it came from.
 */
using System;
using System.Collections.Generic;
using OnTogetherMods.Shared;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace SoapBox
{
    /// <summary>
    /// The console window. Open, it plays/edits a cart, or shows
    /// whatever its card - menu, shelf - says.
    /// </summary>
    internal sealed class ConsoleWindow : MonoBehaviour
    {
        /// <summary>
        /// Which overlay owns the screen and the keys in play mode; RunCart only ticks the cart
        /// while this is None.
        /// </summary>
        enum Card { None, Help, Menu, Shelf }
        /// <summary>
        /// Play shows the shell and ticks the runner; Edit shows the editor, and RunCart stops the
        /// runner for as long as it lasts.
        /// </summary>
        enum Mode { Play, Edit }

        /// <summary>
        /// Key for this panel in IconBar.Draw and PanelStack.Place.
        /// </summary>
        const string PanelId = "SoapBox";
        /// <summary>
        /// Build index of the only scene the console works in: Update closes the window elsewhere
        /// and OnGUI draws nothing there.
        /// </summary>
        const int WorldScene = 2;
        /// <summary>
        /// Used both for the panel's height in Layout and for turning a mouse row into a shell row
        /// in HandlePlayMouse.
        /// </summary>
        const int Gap = 2;                             // art pixels between frame and screen
        /// <summary>
        /// Passed to Runner.Tick every frame the cart runs.
        /// </summary>
        const double Budget = 0.004;                   // seconds of VM a frame may take
        /// <summary>
        /// Seconds allowed between two presses: on the title row it resets the window's place, and
        /// on the code it makes a double click.
        /// </summary>
        const float DoubleClick = 0.35f;
        const string BundledCart = "bubble-pop.soap";  // the cart that ships in the mod's folder
        const float AutoSaveSeconds = 20f;             // typed code reaches disk after this

        /// <summary>
        /// Read by the static HoldsKeys; OnDestroy clears it only if it still points at this
        /// instance.
        /// </summary>
        static ConsoleWindow _instance;

        bool _open;
        bool _hasKeys;
        /// <summary>
        /// Set by OnGUI when the icon is left-clicked and consumed by the next Update, which does
        /// the toggling.
        /// </summary>
        bool _iconClicked;
        Mode _mode;
        Card _card;
        readonly Shelf _shelf = new Shelf();
        /// <summary>
        /// Highlighted menu row; arrow keys wrap it at both ends.
        /// </summary>
        int _menuIndex;
        /// <summary>
        /// Bitmask in cart-button order. HandlePlayKeys ANDs it with the keys now held, so a bit
        /// stays set until its key comes up, and RunCart masks those bits out. For example, if A
        /// (16) picks a menu item, the cart does not see A until z is released and pressed again.
        /// </summary>
        int _ignoreKeys;                // held at the moment a card takes over, until released
        /// <summary>
        /// Screen pixels per art pixel. It stays 0 until the first Layout, and the mouse handlers
        /// treat 0 as "not hit".
        /// </summary>
        int _scale;
        /// <summary>
        /// Panel rectangle in GUI coordinates, with y running down, rounded to whole pixels.
        /// </summary>
        Rect _panel;
        /// <summary>
        /// Set only by ScheduleSave and cleared by every SaveNow, so one pending save covers a
        /// whole burst of typing.
        /// </summary>
        float _saveAt = -1f;            // realtime for that save; -1 when nothing is owed
        /// <summary>
        /// Starts far in the past, so the first automatic copy attempt is never held back.
        /// </summary>
        float _copyFailedAt = -100f;    // last failed save-a-copy, realtime
        /// <summary>
        /// Frame of the last Layout, which feeds Shown.
        /// </summary>
        int _drawnFrame = -100;

        // Header buttons under the mouse and pressed
        Header.Button _hover;
        /// <summary>
        /// A header button fires on release only if the mouse is still over the same button it
        /// pressed.
        /// </summary>
        Header.Button _pressedButton;

        // Mouse, for the current frame
        Handheld.Buttons _clickedButtons;
        /// <summary>
        /// Set by a press on the screen that the console was already focused for; it drives bit 1
        /// of _mouseHeld.
        /// </summary>
        bool _screenPress;
        /// <summary>
        /// Bit 1: left button held since a screen press. Bit 2: right button held on the screen
        /// while the console has the keys.
        /// </summary>
        int _mouseHeld;
        /// <summary>
        /// Mouse position in cart-screen pixels. It can be negative or off the screen, because it
        /// is computed whether or not the mouse is over it.
        /// </summary>
        int _mouseX, _mouseY;
        float _wheel;

        // Dragging, by the title row
        bool _dragging;
        /// <summary>
        /// Offset from the panel's corner to the grab point, so the window doesn't jump under the
        /// cursor.
        /// </summary>
        Vector2 _dragGrab;
        /// <summary>
        /// Screen position while dragging, already clamped; Layout uses it in place of the saved
        /// one.
        /// </summary>
        Vector2 _dragPos;
        /// <summary>
        /// Far in the past, so the first press on the title row is never taken as a double click.
        /// </summary>
        float _lastStripClick = -10f;

        /// <summary>
        /// Art-pixel bitmaps that the drawing code paints into and then uploads into the matching
        /// textures.
        /// </summary>
        readonly Surface _header = new Surface(Handheld.Width, Header.Height);
        readonly Surface _frame = new Surface(Handheld.Width, Handheld.Height);
        readonly Surface _composite = new Surface(Runner.Width, Runner.Height);
        /// <summary>
        /// One colour table per shell, one slot for each of the four shells, built the first time
        /// that shell is drawn.
        /// </summary>
        readonly Color32[][] _shellColours = new Color32[4][];

        ClickBlocker _blocker;
        PixelTexture _headerTexture;
        PixelTexture _frameTexture;
        PixelTexture _screenTexture;
        /// <summary>
        /// Palette colours used for both the cart screen and the editor texture.
        /// </summary>
        Color32[] _screenColours;
        /// <summary>
        /// Buttons drawn lit on the shell: bits 1 to 32 are the cart buttons, 64 is the menu
        /// button.
        /// </summary>
        Handheld.Buttons _lit;
        /// <summary>
        /// Drawn power light: on only when RunCart actually ticks the runner.
        /// </summary>
        bool _power;
        string _headerTitle;
        /// <summary>
        /// Keys last drawn for the header, frame and screen; -1 forces each one to draw the first
        /// time.
        /// </summary>
        long _headerShows = -1, _frameShows = -1, _screenShows = -1;

        /// <summary>
        /// Runner whose picture was last uploaded; a different runner forces an upload even if the
        /// screen key matches.
        /// </summary>
        Runner _screenRunner;
        /// <summary>
        /// Holding an arrow in the editor fires once on press, again at 0.4 s, then every 0.035 s.
        /// </summary>
        const float RepeatDelay = 0.4f;
        const float RepeatRate = 0.035f;

        /// <summary>The cart in the console, if it finished loading one.</summary>
        Cart _cart;
        /// <summary>
        /// File the cart saves to; for a bundled cart it is the mod's file, which SaveNow never
        /// writes.
        /// </summary>
        string _cartPath;
        bool _cartBundled;
        Runner _runner;
        /// <summary>
        /// Shown on the screen by Compose only while there is no runner.
        /// </summary>
        string _loadError;

        /// <summary>The code view's contents come from this cart; changing it reads the cart back.</summary>
        Cart _editCart;
        /// <summary>
        /// Created lazily through the Edit property.
        /// </summary>
        EditView _edit;
        /// <summary>
        /// Reused every frame. HandleEditMouse clears it before HandleEditKeys adds typing, so both
        /// run in that order within one Update.
        /// </summary>
        readonly EditorInput _input = new EditorInput();

        /// <summary>Held arrows/wasd and z/x/c: what the running cart sees.</summary>
        static readonly KeyCode[] LeftKeys = { KeyCode.LeftArrow, KeyCode.A };
        static readonly KeyCode[] RightKeys = { KeyCode.RightArrow, KeyCode.D };
        static readonly KeyCode[] UpKeys = { KeyCode.UpArrow, KeyCode.W };
        static readonly KeyCode[] DownKeys = { KeyCode.DownArrow, KeyCode.S };
        static readonly KeyCode[] AKeys = { KeyCode.Z, KeyCode.Space, KeyCode.C, KeyCode.N };
        static readonly KeyCode[] BKeys = { KeyCode.X, KeyCode.V, KeyCode.M };
        /// <summary>
        /// These open the menu, and while held they also light the menu button.
        /// </summary>
        static readonly KeyCode[] MenuKeys = { KeyCode.Escape, KeyCode.Return, KeyCode.KeypadEnter };

        /// <summary>
        /// The window title: "no cart" with nothing loaded, and "cart" for a cart with a blank
        /// name.
        /// </summary>
        string CartTitle()
        {
            return _cart == null ? "no cart" :
                string.IsNullOrWhiteSpace(_cart.Name) ? "cart" : _cart.Name;
        }

        /// <summary>
        /// Tries the last opened path, marking it bundled if it sits in the mod folder. If that is
        /// missing or fails, it opens the cart in the mod folder.
        /// </summary>
        void LoadFirstCart()
        {
            string last = S.LastCart.Value;
            if (!string.IsNullOrEmpty(last) && System.IO.File.Exists(last) &&
                OpenCart(last, IsBundledPath(last))) return;
            // With no mod folder known this combines with an empty folder, leaving just the file
            // name.
            OpenCart(System.IO.Path.Combine(Plugin.ModFolder ?? "", BundledCart), true);
        }

        /// <summary>
        /// Any exception from a malformed path counts as not bundled.
        /// </summary>
        static bool IsBundledPath(string path)
        {
            try { return Shelf.SamePath(System.IO.Path.GetDirectoryName(path), Plugin.ModFolder); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Opens a cart from disk. The current cart is saved and stopped first,
        /// so opening a broken cart never leaves you with nothing.
        /// </summary>
        bool OpenCart(string path, bool bundled)
        {
            // The old cart's edits are written before _cart is replaced, because SaveNow only ever
            // writes the current _cart.
            SaveNow();
            try
            {
                Cart cart = CartFiles.Load(path);
                // For example, a nameless cart loaded from "bubble-pop.soap" is named
                // "bubble-pop".
                if (string.IsNullOrWhiteSpace(cart.Name)) cart.Name = System.IO.Path.GetFileNameWithoutExtension(path);
                _cart = cart;
                _cartPath = path;
                _cartBundled = bundled;
                S.LastCart.Value = path;
                // The editor reloads so its text and _editCart keep pointing at the same cart;
                // otherwise SyncCode would stop copying edits into it.
                if (_mode == Mode.Edit)
                {
                    Edit.Code.Load(cart.Code);
                    _editCart = cart;
                }
                // The run restarts on the new cart. SyncCode inside it changes nothing here, since
                // the editor's text was just taken from this cart.
                StartRunner();
                Plugin.Log.LogInfo("Opened cart " + CartTitle() + " (" + path + ").");
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Couldn't open {path}: {e}");
                string why = "couldn't open " + System.IO.Path.GetFileName(path) + ": " + e.Message;
                // With no cart to fall back on, the reason goes to the screen through Compose's
                // error overlay.
                if (_cart == null)
                {
                    _loadError = why;          // shown on the screen, not in a message
                    _runner = null;
                }
                else if (_mode == Mode.Edit) Edit.Say(why, true, Time.unscaledTimeAsDouble, 8);
                return false;
            }
        }

        /// <summary>Restarts the cart in memory that's now on screen and in the editor.</summary>
        void StartRunner()
        {
            _loadError = null;
            // Runs first so the new run uses what the editor holds right now.
            SyncCode();
            _runner = _cart == null ? null
                : new Runner(_cart.Clone(), message => Plugin.Log.LogInfo(message));
        }

        /// <summary>The cart in memory follows what the editor holds - the run button reads this.</summary>
        void SyncCode()
        {
            if (_edit != null && _cart != null && ReferenceEquals(_editCart, _cart))
                _cart.Code = _edit.Code.Text;
        }

        /// <summary>Writes the open cart to its file, if anything of its own in it changed.</summary>
        void SaveNow(bool asked = false)
        {
            _saveAt = -1f;
            if (_cart == null || _cartBundled) return;     // the bundled cart's file is the mod's
            // Editor changes only count when the editor holds this same cart.
            bool code = _edit != null && ReferenceEquals(_editCart, _cart) && _edit.Code.Changed;
            if (!code && !asked) return;
            SyncCode();
            try
            {
                CartFiles.Save(_cart, _cartPath);
                _edit?.Code.MarkSaved();
                // Messages go through Edit, which creates the editor view if it doesn't exist yet,
                // even in play mode.
                if (asked) Edit.Say("saved " + CartTitle(), false, Time.unscaledTimeAsDouble, 4);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Couldn't save {_cartPath}: {e}");
                Edit.Say("couldn't save: " + e.Message, true, Time.unscaledTimeAsDouble, 8);
            }
        }

        /// <summary>
        /// Gives the open bundled cart a copy in carts/ - the one thing that makes
        /// it yours. Asking again, if the first try failed, is for looking at the
        /// message; changing the code must not beg while the save has nowhere to go.
        /// </summary>
        void MakeYours(bool asked)
        {
            // An automatic attempt waits 30 s after a failure. For example, after failing at
            // t=100, typing at t=110 does nothing and typing at t=131 tries again; ctrl+s passes
            // asked and retries at once.
            if (!_cartBundled || _cart == null || (!asked && Time.unscaledTime - _copyFailedAt < 30f)) return;
            SyncCode();
            string path = CartFiles.FreePath(S.Folder(), _cart.Name);
            try
            {
                CartFiles.Save(_cart, path);
                // Only after the write succeeds does the cart switch to the copy's path, so a
                // failed copy leaves it bundled.
                _cartPath = path;
                _cartBundled = false;
                S.LastCart.Value = path;
                Edit.Code.MarkSaved();
                Edit.Say("saved a copy in your carts, so this one's yours to change",
                    false, Time.unscaledTimeAsDouble, 6);
                Plugin.Log.LogInfo("Copied " + CartTitle() + " to " + path + ".");
            }
            catch (Exception e)
            {
                _copyFailedAt = Time.unscaledTime;
                Plugin.Log.LogError($"Couldn't save a copy at {path}: {e}");
                Edit.Say("couldn't save a copy: " + e.Message, true, Time.unscaledTimeAsDouble, 8);
            }
        }

        /// <summary>Typed code saves a while after the first change, not on every keystroke.</summary>
        void ScheduleSave()
        {
            if (_saveAt < 0) _saveAt = Time.unscaledTime + AutoSaveSeconds;
        }

        /// <summary>
        /// Checked every Update, after input, so a save that falls due includes this frame's
        /// typing.
        /// </summary>
        void AutoSave()
        {
            if (_saveAt >= 0 && Time.unscaledTime >= _saveAt) SaveNow();
        }

        /// <summary>
        /// The fourth argument to Fill is true only in edit mode with a cart of the player's own.
        /// Play mode shows the shelf as a card, and edit mode shows it inside the editor.
        /// </summary>
        void OpenShelf()
        {
            // What's on screen saves first, so the shelf never shows a stale file as current.
            SaveNow();
            string own = S.Folder();
            // Player carts and bundled carts are listed separately, the bundled ones flagged true.
            _shelf.Fill(CartFiles.List(own, false), CartFiles.List(Plugin.ModFolder, true), _cartPath,
                _mode == Mode.Edit && _cart != null && !_cartBundled);
            if (_mode == Mode.Play) _card = Card.Shelf;
            else _editShelf = true;
        }

        /// <summary>
        /// Clears both ways the shelf can be showing and any rename in progress. Bumping Version
        /// changes both draw keys, so the next repaint drops it.
        /// </summary>
        void CloseShelf()
        {
            if (_card == Card.Shelf) _card = Card.None;
            _editShelf = false;
            _shelf.Renaming = false;
            _shelf.Version++;
        }

        /// <summary>
        /// Does nothing when the selection is empty.
        /// </summary>
        void ActivateShelf()
        {
            Shelf.Item item = _shelf.Current;
            if (item == null) return;
            switch (item.Kind)
            {
                case Shelf.Kind.NewCart:
                    NewCart();
                    break;
                case Shelf.Kind.Cart:
                    CloseShelf();
                    // Picking the cart that is already open only closes the shelf, without
                    // reloading or restarting it.
                    if (!Shelf.SamePath(item.Entry.Path, _cartPath)) OpenCart(item.Entry.Path, item.Entry.Bundled);
                    break;
                // Starts a rename with the field filled with the current title; HandleEditKeys and
                // FinishRename finish it.
                case Shelf.Kind.Rename:
                    _shelf.Renaming = true;
                    _shelf.Name.Set(CartTitle());
                    _shelf.Version++;
                    break;
                case Shelf.Kind.Folder:
                    OpenFolder();
                    break;
            }
        }

        /// <summary>
        /// The file is written before anything changes on screen. If that fails the shelf stays
        /// open and the current cart stays loaded.
        /// </summary>
        void NewCart()
        {
            SaveNow();
            string own = S.Folder();
            Cart cart = new Cart
            {
                Name = CartFiles.FreeName(CartFiles.List(own, false), "my cart"),
                Code = Cart.StarterCode
            };
            string path = CartFiles.FreePath(own, cart.Name);
            try { CartFiles.Save(cart, path); }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Couldn't make a new cart at {path}: {e}");
                if (_mode == Mode.Edit) Edit.Say("couldn't make a new cart: " + e.Message,
                    true, Time.unscaledTimeAsDouble, 8);
                return;
            }
            CloseShelf();
            // Opened as the player's own, not bundled, and then edited straight away.
            if (OpenCart(path, false))
            {
                EnterEdit();
                Edit.Say("a new cart! ctrl+r runs it", false, Time.unscaledTimeAsDouble, 6);
            }
        }

        /// <summary>
        /// Reads the typed name, closes the shelf, and writes the cart under that name.
        /// </summary>
        void FinishRename()
        {
            string name = _shelf.Name.Text.Trim();
            CloseShelf();
            // An empty name, no cart, a bundled cart or an unchanged name end here, with only the
            // shelf closed.
            if (name.Length == 0 || _cart == null || _cartBundled || name == _cart.Name) return;
            SyncCode();
            string old = _cartPath;
            // The renamed file stays beside the old one; the player's folder is used only if the
            // old path has no directory.
            string folder = System.IO.Path.GetDirectoryName(old) ?? S.Folder();
            // A cart keeps its file while the new name still maps to it - renaming is not moving.
            bool same = string.Equals(CartFiles.SafeFileName(name),
                System.IO.Path.GetFileNameWithoutExtension(old), StringComparison.OrdinalIgnoreCase);
            // If SafeFileName of the new name equals the old file's name ignoring case, for
            // example "My Cart" against "my cart.soap", the same file is rewritten; otherwise a
            // free path is picked.
            string path = same ? old : CartFiles.FreePath(folder, name);
            string previous = _cart.Name;
            _cart.Name = name;
            try
            {
                CartFiles.Save(_cart, path);
                // The old file is deleted only after the new one is written, and only when the
                // path really changed.
                if (!Shelf.SamePath(path, old) && System.IO.File.Exists(old)) System.IO.File.Delete(old);
                _cartPath = path;
                S.LastCart.Value = path;
                Edit.Code.MarkSaved();
                Edit.Say("renamed to " + name, false, Time.unscaledTimeAsDouble, 4);
            }
            catch (Exception e)
            {
                // On failure the name goes back and _cartPath is unchanged, so the cart still
                // matches its file.
                _cart.Name = previous;
                Plugin.Log.LogError($"Couldn't rename {old} to {path}: {e}");
                Edit.Say("couldn't rename: " + e.Message, true, Time.unscaledTimeAsDouble, 8);
            }
        }

        /// <summary>Shows the player's carts folder in the system's file browser.</summary>
        void OpenFolder()
        {
            string folder = S.Folder();
            try
            {
                System.IO.Directory.CreateDirectory(folder);
                Application.OpenURL(new Uri(folder).AbsoluteUri);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(e);
            }
        }

        static Settings S => Plugin.Settings;
        /// <summary>
        /// Lets other code know whether keys belong to the console; false when no instance exists.
        /// </summary>
        internal static bool HoldsKeys => _instance != null && _instance.KeysToConsole;
        /// <summary>
        /// Recomputed at the end of every Update.
        /// </summary>
        internal static bool IsMouseOver { get; private set; }

        /// <summary>Keys go to the console while it's open, focused and the panels aren't hidden.</summary>
        bool KeysToConsole => _open && _hasKeys && !PanelStack.Hidden;

        /// <summary>Laid out within the last couple of frames.</summary>
        bool Shown => _open && Time.frameCount - _drawnFrame <= 2;

        /// <summary>
        /// Every texture is sized from its bitmap's art-pixel size, and the editor texture is made
        /// here too, ahead of any use.
        /// </summary>
        void Awake()
        {
            _instance = this;
            _blocker = new ClickBlocker("OnTogetherMods SoapBox ClickBlocker");
            _headerTexture = new PixelTexture(Handheld.Width, Header.Height);
            _frameTexture = new PixelTexture(Handheld.Width, Handheld.Height);
            _screenTexture = new PixelTexture(Runner.Width, Runner.Height);
            _editTexture = new PixelTexture(EditView.Width, EditView.Height);
            _screenColours = PixelTexture.Colours(Palette.Rgb, true);
        }

        /// <summary>
        /// Saves before tearing down, so typed code pending an autosave still reaches the file.
        /// </summary>
        void OnDestroy()
        {
            SaveNow();
            if (ReferenceEquals(_instance, this)) { _instance = null; IsMouseOver = false; }
            _blocker?.Destroy();
            _headerTexture?.Destroy();
            _frameTexture?.Destroy();
            _screenTexture?.Destroy();
            _editTexture?.Destroy();
        }

        /// <summary>
        /// Order matters: toggle, then mouse, then focus checks, then keys, then the cart, then
        /// autosave.
        /// </summary>
        void Update()
        {
            try
            {
                bool inWorld = SceneManager.GetActiveScene().buildIndex == WorldScene;
                bool iconClicked = _iconClicked;
                _iconClicked = false;
                // The hotkey is ignored while the game is taking typed text.
                if (inWorld && (iconClicked || (S.WindowKey.Value != KeyCode.None && Input.GetKeyDown(S.WindowKey.Value) && !IsTyping())))
                    Toggle();
                // Leaving the world scene closes the window, which also saves.
                if (!inWorld && _open) Close();    // leaving the room turns it off

                // The mouse: play or editor, on the frame being drawn.
                if (_mode == Mode.Edit) HandleEditMouse(); else HandlePlayMouse();

                // The game's own typing (shop search) wins over the console keys.
                if (_hasKeys && (IsTyping() || GameMenuOpen() || PanelStack.Hidden || ShellLink.ConsoleTyping))
                    _hasKeys = false;
                // Editor input first, then the cart - so a key typed in the editor
                // is never also a button press in a running cart.
                if (_mode == Mode.Edit) { HandleEditKeys(); RunCart(); }
                else { HandlePlayKeys(); RunCart(); }
                AutoSave();
            }
            catch (Exception e)
            {
                // An exception in any step skips the rest of that Update but not the blocker
                // update below.
                Plugin.Log.LogError(e);
            }

            // Last, so every way of closing above is set before the blocker looks.
            bool shown = Shown;
            // While dragging, the mouse counts as over the panel even after it leaves it.
            IsMouseOver = shown && (ClickBlocker.MouseIn(_panel) || _dragging);
            _blocker?.Update(shown, _panel);
        }

        // ---------------- mouse ----------------

        static Vector2 MousePosition()
        {
            Vector3 m = Input.mousePosition;
            // For example, on a 1080-high screen a Unity y of 1000 becomes 80 from the top.
            return new Vector2(m.x, Screen.height - m.y);    // unity's y runs the other way up
        }

        void HandlePlayMouse()
        {
            Vector2 mouse = MousePosition();
            // A press on the icon bar belongs to the bar, even where it overlaps the panel.
            bool over = Shown && _scale > 0 && _panel.Contains(mouse) && !IconBar.MouseOver;
            // Art-pixel column from the panel's left edge; at scale 3, 30 pixels in gives fx = 10.
            int fx = _scale > 0 ? Mathf.FloorToInt((mouse.x - _panel.x) / _scale) : -1;
            int fy = _scale > 0 ? Mathf.FloorToInt((mouse.y - _panel.y) / _scale) : -1;
            // Shell-relative row: the header's rows and the gap are taken off fy.
            int sx = fx, sy = fy - Header.Height - Gap;
            // Any row above Header.Height is the header strip.
            bool frameHit = over && fy < Header.Height;
            bool screenHit = over && sy >= 0;
            // True only where the shell-relative point falls on the cart's screen.
            bool onScreen = screenHit && Handheld.OnScreen(sx, sy);

            _hover = frameHit ? Header.HitTest(Handheld.Width, fx, fy) : Header.Button.None;
            // Cart mouse relative to the screen's corner inside the shell.
            _mouseX = sx - Runner.Left;
            _mouseY = sy - Runner.Top;
            UpdateDrag(mouse);

            ClickElsewhere(over);

            bool down = Input.GetMouseButtonDown(0) && over;
            if (down)
            {
                if (frameHit)
                {
                    // A press on ? with the card up only closes it, so its release doesn't show it again.
                    if (_hover == Header.Button.Help && _card == Card.Help) _card = Card.None;
                    else if (_hover != Header.Button.None) _pressedButton = _hover;
                    else PressTitleRow(mouse);
                }
                else if (screenHit) PressFrame(sx, sy, onScreen);
            }

            // A release anywhere ends every press, even one made over the panel and released off
            // it.
            if (Input.GetMouseButtonUp(0))
            {
                if (_pressedButton != Header.Button.None && _hover == _pressedButton) Click(_pressedButton);
                _pressedButton = Header.Button.None;
                _clickedButtons = Handheld.Buttons.None;
                _screenPress = false;
            }

            _mouseHeld = 0;
            if (_screenPress && Input.GetMouseButton(0)) _mouseHeld |= 1;
            // The right button reaches the cart only while the console has the keys and the mouse
            // is on the screen.
            if (KeysToConsole && onScreen && Input.GetMouseButton(1)) _mouseHeld |= 2;
            _wheel = onScreen ? Input.mouseScrollDelta.y : 0f;
        }

        /// <summary>
        /// Clicking anywhere that isn't the console gives up its keyboard - same feel
        /// as the chat's own text box. A click on a floating pill is another panel's.
        /// </summary>
        void ClickElsewhere(bool over)
        {
            // Does nothing when the console is closed or the press lands on the panel or the icon
            // bar.
            if (!_open || over || IconBar.MouseOver) return;
            if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2))
                _hasKeys = false;
        }

        /// <summary>
        /// Takes the keys. A second press within DoubleClick resets the saved place to -1, which
        /// Layout reads as "let PanelStack place it", and does not start a drag.
        /// </summary>
        void PressTitleRow(Vector2 mouse)
        {
            _hasKeys = true;
            if (Time.unscaledTime - _lastStripClick < DoubleClick)
            {
                // Reset so a third quick press starts a drag instead of resetting again.
                _lastStripClick = -10f;
                _dragging = false;
                S.WindowX.Value = -1f; S.WindowY.Value = -1f;
                return;
            }
            _lastStripClick = Time.unscaledTime;
            _dragging = true;
            _dragGrab = mouse - _panel.position;
            _dragPos = _panel.position;
        }

        /// <summary>
        /// While the left button is held it follows the mouse. On release it saves the place in
        /// points: on a 2160-high screen Unit is 2, so a panel at x = 400 saves 200.
        /// </summary>
        void UpdateDrag(Vector2 mouse)
        {
            if (!_dragging) return;
            if (Input.GetMouseButton(0)) { _dragPos = ClampToScreen(mouse - _dragGrab, _panel.size); return; }
            _dragging = false;
            Vector2 p = ClampToScreen(_dragPos, _panel.size) / Unit;     // saved in points, like the game's windows
            S.WindowX.Value = Mathf.Round(p.x);
            S.WindowY.Value = Mathf.Round(p.y);
        }

        /// <summary>A press on the shell: a card, the screen, or a handheld button - by what's up.</summary>
        void PressFrame(int fx, int fy, bool onScreen)
        {
            // The first click only takes the keys; only a press made while focused counts as the
            // cart's left mouse.
            bool wasFocused = _hasKeys;
            _hasKeys = true;                      // clicking the console takes its keys
            int inX = fx - Runner.Left, inY = fy - Runner.Top;

            switch (_card)
            {
                case Card.Help:
                    _card = Card.None;
                    break;
                case Card.Menu:
                {
                    // A click on a menu row highlights and picks it; a click on the menu button
                    // closes the menu; anything else is ignored.
                    int item = onScreen ? Overlay.MenuItemAt(inX, inY) : -1;
                    if (item >= 0) { _menuIndex = item; Pick(item); break; }
                    if (Handheld.ButtonAt(fx, fy) == Handheld.Buttons.Menu) _card = Card.None;
                    break;
                }
                case Card.Shelf:
                {
                    int item = onScreen ? _shelf.ItemAt(inX, inY) : -1;
                    if (item >= 0) { _shelf.Selected = item; ActivateShelf(); }
                    else if (onScreen || Handheld.ButtonAt(fx, fy) == Handheld.Buttons.B) CloseShelf();
                    break;
                }
                default:
                {
                    // With no runner or a crashed one, B opens the editor, and the screen or A
                    // restarts the cart.
                    if (_runner == null || _runner.Error != null)
                    {
                        Handheld.Buttons b = Handheld.ButtonAt(fx, fy);
                        if (b == Handheld.Buttons.B) EnterEdit();
                        else if (onScreen || b == Handheld.Buttons.A) Restart();
                        break;
                    }
                    Handheld.Buttons button = Handheld.ButtonAt(fx, fy);
                    if (button == Handheld.Buttons.Menu) { OpenMenu(); break; }
                    // A mouse-pressed handheld button reaches the cart through _clickedButtons
                    // until the mouse comes up.
                    if (button != Handheld.Buttons.None) { _clickedButtons = button; break; }
                    if (onScreen && wasFocused) _screenPress = true;
                    break;
                }
            }
        }

        void Click(Header.Button button)
        {
            switch (button)
            {
                case Header.Button.Close: Close(); break;
                case Header.Button.Size: NextSize(); break;
                case Header.Button.Help: _card = _card == Card.Help ? Card.None : Card.Help; break;
                // Steps through the four shells, going from the last back to the first.
                case Header.Button.Shell: S.Shell.Value = (Handheld.Shell)(((int)S.Shell.Value + 1) % 4); break;
                case Header.Button.Edit: EnterEdit(); break;
                case Header.Button.Title:
                    if (_card == Card.Shelf) CloseShelf(); else OpenShelf();
                    break;
            }
        }

        /// <summary>
        /// Cycles Small, Medium, Large, then back to Small.
        /// </summary>
        static void NextSize()
        {
            S.Size.Value = S.Size.Value == WindowSize.Small ? WindowSize.Medium
                : S.Size.Value == WindowSize.Medium ? WindowSize.Large : WindowSize.Small;
        }

        // ---------------- keyboard ----------------

        void HandlePlayKeys()
        {
            int held = ReadKeys();
            _ignoreKeys &= held;
            if (!KeysToConsole) return;

            bool menu = AnyDown(MenuKeys);
            switch (_card)
            {
                case Card.Help:
                    // Consume every key: a tap of z must not reach the running cart.
                    if (Input.anyKeyDown && !FunctionKeyDown()) { _card = Card.None; _ignoreKeys = held; }
                    break;
                case Card.Menu:
                    if (Input.GetKeyDown(KeyCode.Escape) || AnyDown(BKeys))
                    { _card = Card.None; _ignoreKeys = held; }
                    else if (AnyDown(UpKeys)) _menuIndex = (_menuIndex + Overlay.MenuItems.Length - 1) % Overlay.MenuItems.Length;
                    else if (AnyDown(DownKeys)) _menuIndex = (_menuIndex + 1) % Overlay.MenuItems.Length;
                    else if (AnyDown(AKeys) || Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                    { _ignoreKeys = held; Pick(_menuIndex); }
                    break;
                case Card.Shelf:
                    if (Input.GetKeyDown(KeyCode.Escape) || AnyDown(BKeys))
                    { CloseShelf(); _ignoreKeys = held; }
                    else if (AnyDown(UpKeys)) _shelf.Move(-1);
                    else if (AnyDown(DownKeys)) _shelf.Move(1);
                    else if (AnyDown(AKeys) || Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                    { _ignoreKeys = held; ActivateShelf(); }
                    break;
                default:
                    // Same choices as the mouse: B edits, and A or a menu key restarts.
                    if (_runner == null || _runner.Error != null)
                    {
                        if (AnyDown(BKeys)) { _ignoreKeys = held; EnterEdit(); break; }
                        if (menu || AnyDown(AKeys)) { _ignoreKeys = held; Restart(); }
                        break;
                    }
                    // A running cart opens the menu on Escape, Return or keypad Enter.
                    if (menu) OpenMenu();
                    break;
            }
        }

        /// <summary>What the running cart's btn() sees, in cart-button order.</summary>
        int ReadKeys()
        {
            if (!KeysToConsole || _mode != Mode.Play) return 0;   // the editor's keys are its own
            int held = 0;
            if (AnyHeld(LeftKeys)) held |= 1;
            if (AnyHeld(RightKeys)) held |= 2;
            if (AnyHeld(UpKeys)) held |= 4;
            if (AnyHeld(DownKeys)) held |= 8;
            if (AnyHeld(AKeys)) held |= 16;
            if (AnyHeld(BKeys)) held |= 32;
            return held;
        }

        static bool AnyHeld(KeyCode[] keys)
        {
            foreach (KeyCode k in keys) if (Input.GetKey(k)) return true;
            return false;
        }

        static bool AnyDown(KeyCode[] keys)
        {
            foreach (KeyCode k in keys) if (Input.GetKeyDown(k)) return true;
            return false;
        }

        /// <summary>A function key toggles the console; don't count it as "press to play".</summary>
        static bool FunctionKeyDown()
        {
            for (KeyCode k = KeyCode.F1; k <= KeyCode.F15; k++) if (Input.GetKeyDown(k)) return true;
            return false;
        }

        void RunCart()
        {
            // & binds tighter than |: held keys lose the ignored bits, then mouse-clicked buttons
            // are added. So with z ignored (16), clicking B on the shell still gives 32.
            int held = ReadKeys() & ~_ignoreKeys | ((int)_clickedButtons & 63);
            // The menu button lights while a menu key is held or it's clicked.
            bool menu = (_clickedButtons & Handheld.Buttons.Menu) != 0 ||
                        (KeysToConsole && _mode == Mode.Play && AnyHeld(MenuKeys));
            // 64 lights the menu button; it is never part of what the cart sees.
            _lit = (Handheld.Buttons)(held | (menu ? 64 : 0));

            // The cart pauses when closed, in the editor, with no or a crashed runner, under any
            // card, or when unfocused with PauseWithoutKeys on.
            bool stop = !_open || _mode != Mode.Play || _runner == null || _runner.Error != null ||
                        _card != Card.None || (!KeysToConsole && S.PauseWithoutKeys.Value);
            _power = _runner != null && !stop;
            // Release lets go of all input, so a paused cart doesn't keep seeing a key held from
            // before.
            if (stop) { _runner?.Controls.Release(); return; }
            _runner.Controls.SetHeld(held);
            _runner.Controls.SetMouse(_mouseX, _mouseY, _mouseHeld, _wheel);
            // Unscaled time, so the game's time scale doesn't slow the cart.
            _runner.Tick(Time.unscaledDeltaTime, Budget);
        }

        /// <summary>
        /// Drops any card and starts a new run of the current code.
        /// </summary>
        void Restart()
        {
            _card = Card.None;
            StartRunner();
        }

        void OpenMenu()
        {
            _card = Card.Menu;
            _menuIndex = 0;
        }

        /// <summary>
        /// Rows 0 to 3 resume, restart, edit and open the shelf; any higher row closes the window.
        /// </summary>
        void Pick(int item)
        {
            switch (item)
            {
                case 0: _card = Card.None; break;
                case 1: Restart(); break;
                case 2: EnterEdit(); break;
                case 3: OpenShelf(); break;
                default: Close(); break;
            }
        }

        void Toggle()
        {
            if (_open) Close(); else Open();
        }

        /// <summary>
        /// The help card shows on the first open only. The first cart loads lazily here, and a
        /// refusal to sit down is only logged.
        /// </summary>
        void Open()
        {
            _open = true;
            _hasKeys = true;
            if (!S.ControlsSeen.Value) { _card = Card.Help; S.ControlsSeen.Value = true; }
            if (_cart == null) LoadFirstCart();
            if (S.SitDown.Value)
            {
                string why = Gaming.TrySitDown();
                if (why != null) Plugin.Log.LogInfo("Not sitting down to play: " + why + ".");
            }
        }

        /// <summary>
        /// Saves first. The help card survives a close, while the menu and shelf do not.
        /// </summary>
        void Close()
        {
            SaveNow();
            _open = false;
            _hasKeys = false;
            _dragging = false;
            if (_card == Card.Menu || _card == Card.Shelf) _card = Card.None;
            _editShelf = false;
            _clickedButtons = Handheld.Buttons.None;
            _screenPress = false;
            // Nothing may keep holding the game's input with the console shut.
            _runner?.Controls.Release();
        }

        // ---------------- drawing ----------------

        // Art-pixel layout: the whole shell is one fixed-size bitmap, only its
        // scale changes - so the frame can never blur the game's pixels.
        static float Unit => Screen.height / 1080f;

        /// <summary>
        /// The icon is drawn even while the window is closed; its click is acted on in the next
        /// Update.
        /// </summary>
        void OnGUI()
        {
            if (S.ShowIcon.Value)
            {
                var state = _open ? IconBar.State.Open : IconBar.State.Off;
                if (IconBar.Draw(PanelId, 88, Icon.Pixels, state, "Soap Box", S.WindowKey.Value, null)
                    == IconBar.Click.Left)
                    _iconClicked = true;
            }
            // Nothing is laid out when closed, hidden or off-scene, and any drag in progress is
            // dropped.
            if (!_open || PanelStack.Hidden || SceneManager.GetActiveScene().buildIndex != WorldScene)
            { _dragging = false; return; }

            Matrix4x4 old = GUI.matrix;
            // An identity matrix makes _panel plain screen pixels whatever scaling other GUI code
            // left behind; finally restores it.
            GUI.matrix = Matrix4x4.identity;
            try
            {
                // Runs on every GUI event, not only repaints, so _panel is current for the click
                // check below.
                Layout();
                if (Event.current.type == EventType.Repaint)
                {
                    if (_mode == Mode.Edit)
                    {
                        RefreshEdit();
                        GUI.DrawTexture(_panel, _editTexture.Texture);
                    }
                    else
                    {
                        Refresh();
                        Draw();
                    }
                }
                // Swallow the GUI's own clicks over the panel, so pressing a
                // console button never also presses the game's button beneath.
                EventType type = Event.current.type;
                if ((type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.ScrollWheel) &&
                    _panel.Contains(Event.current.mousePosition))
                    Event.current.Use();
            }
            catch (ExitGUIException) { throw; }
            catch (Exception e)
            {
                Plugin.Log.LogError(e);
            }
            finally
            {
                GUI.matrix = old;
            }
        }

        /// <summary>Which scale fits, with the window as the player sized it.</summary>
        void Layout()
        {
            float unit = Unit;
            bool edit = _mode == Mode.Edit;
            int target = S.Size.Value == WindowSize.Small ? 2 : S.Size.Value == WindowSize.Large ? 4 : 3;
            if (edit) target -= 1;                   // the editor is a wider window (384 px)
            int scale = Mathf.Max(1, Mathf.RoundToInt(target * unit));
            Vector2 size;
            while (true)
            {
                size = edit
                    ? new Vector2(EditView.Width * scale, EditView.Height * scale)
                    : new Vector2(Handheld.Width * scale, (Header.Height + Gap + Handheld.Height) * scale);
                // Down a size when the screen is short - so roughly one size
                // fits one display size, but a window never overflows the screen.
                if (size.y <= Screen.height - 40f * unit && size.x <= Screen.width - 40f * unit || scale <= 1) break;
                scale--;
            }
            _scale = scale;
            Vector2 position;
            if (_dragging) position = ClampToScreen(_dragPos, size);
            else if (S.WindowX.Value >= 0)
                position = ClampToScreen(new Vector2(S.WindowX.Value, S.WindowY.Value) * unit, size);
            else
                position = PanelStack.Place(PanelId, 97, size / unit).position * unit;
            // Rounded so art pixels land on whole screen pixels.
            _panel = new Rect(new Vector2(Mathf.Round(position.x), Mathf.Round(position.y)), size);
            _drawnFrame = Time.frameCount;
        }

        /// <summary>
        /// Max(0, …) keeps the range valid when the panel is bigger than the screen, pinning it to
        /// the left or top edge.
        /// </summary>
        static Vector2 ClampToScreen(Vector2 position, Vector2 size)
        {
            return new Vector2(
                Mathf.Clamp(position.x, 0f, Mathf.Max(0f, Screen.width - size.x)),
                Mathf.Clamp(position.y, 0f, Mathf.Max(0f, Screen.height - size.y)));
        }

        /// <summary>Refreshes the console's own pictures - only when what's on one changed.</summary>
        void Refresh()
        {
            // Clamped so an out-of-range setting still picks one of the four tables.
            int shell = Mathf.Clamp((int)S.Shell.Value, 0, 3);
            if (_shellColours[shell] == null)
                _shellColours[shell] = PixelTexture.Colours(Handheld.Colours((Handheld.Shell)shell), false);
            Color32[] colours = _shellColours[shell];
            string title = CartTitle();
            // Packs hover from bit 0, size from bit 4, shell from bit 8, focus at bit 12 and the
            // card from bit 13. The title is a string, so it is compared separately.
            long headerKey = (int)_hover | ((long)S.Size.Value << 4) | ((long)shell << 8)
                | ((KeysToConsole ? 1L : 0L) << 12) | ((long)_card << 13);
            if (headerKey != _headerShows || _headerTitle != title)
            {
                Header.Draw(_header, title, Hint(), SizeLabel(), _hover);
                _headerTexture.Upload(_header, colours);
                _headerShows = headerKey;
                _headerTitle = title;
            }
            // Lit buttons, shell and power light, so pressing a key redraws only the frame.
            long frameKey = (int)_lit | ((long)shell << 8) | ((_power ? 1L : 0L) << 12);
            if (frameKey != _frameShows)
            {
                Handheld.Draw(_frame, _lit, _power);
                _frameTexture.Upload(_frame, colours);
                _frameShows = frameKey;
            }

            // What the screen shows: the cart's pixels, with any card over them.
            bool waiting = !KeysToConsole && S.PauseWithoutKeys.Value;
            // The runner's picture version is ORed into the low bits, with the card at bit 32, the
            // menu row at 36, the waiting, error and busy flags at 40 to 42, the low 16 bits of
            // the shelf version at 43, and the low 8 bits of the selection at 56.
            long screenKey = (_runner?.ShownVersion ?? 0) | ((long)_card << 32) | ((long)_menuIndex << 36)
                | ((waiting ? 1L : 0L) << 40) | ((_runner?.Error != null ? 1L : 0L) << 41)
                | ((_runner != null && _runner.Busy ? 1L : 0L) << 42)
                | (((long)_shelf.Version & 0xFFFF) << 43) | (((long)_shelf.Selected & 0xFF) << 56);
            // A new runner's bitmap has its own version counter, so a made-new cart
            // would otherwise compose (written) but never upload (drawn).
            if (screenKey != _screenShows || !ReferenceEquals(_screenRunner, _runner))
            {
                Compose(waiting);
                _screenTexture.Upload(_composite, _screenColours);
                _screenShows = screenKey;
                _screenRunner = _runner;
            }
        }

        void Compose(bool waiting)
        {
            _composite.ResetState();          // the game's clip never spills onto the card
            if (_runner != null) Buffer.BlockCopy(_runner.Shown.Pixels, 0, _composite.Pixels, 0, _composite.Pixels.Length);
            else _composite.Clear(0);

            if (_card == Card.Shelf)
            {
                Overlay.Dim(_composite);
                _shelf.Draw(_composite, 6, 4, 180, 120, _cartPath, false);
                return;
            }
            // With no runner, the load error or "no cart" fills the screen.
            if (_runner == null) { Overlay.Error(_composite, _loadError ?? "no cart", 0); return; }
            if (_runner.Error != null) { Overlay.Error(_composite, _runner.Error, _runner.ErrorLine); return; }
            if (_card == Card.Help) { Overlay.Help(_composite); return; }
            if (_card == Card.Menu) { Overlay.Menu(_composite, _menuIndex); return; }
            if (waiting) { Overlay.ClickToPlay(_composite); return; }
            if (_runner.Busy) Overlay.Busy(_composite);
        }

        /// <summary>Three textured quads: header, shell, screen.</summary>
        void Draw()
        {
            float x = _panel.x, y = _panel.y;
            GUI.DrawTexture(
                new Rect(x, y, Handheld.Width * _scale, Header.Height * _scale), _headerTexture.Texture);
            float shellY = y + (Header.Height + Gap) * _scale;
            GUI.DrawTexture(
                new Rect(x, shellY, Handheld.Width * _scale, Handheld.Height * _scale), _frameTexture.Texture);
            GUI.DrawTexture(
                new Rect(x + Runner.Left * _scale, shellY + Runner.Top * _scale,
                    Runner.Width * _scale, Runner.Height * _scale), _screenTexture.Texture);
        }

        /// <summary>
        /// Header hint: what a key does now, or "click to play" while unfocused.
        /// </summary>
        string Hint()
        {
            switch (_card)
            {
                case Card.Help: return "any key: close";
                case Card.Menu:
                case Card.Shelf: return "esc: back";
                default: return KeysToConsole ? "esc: menu" : "click to play";
            }
        }

        static string SizeLabel()
        {
            return S.Size.Value == WindowSize.Small ? "S" : S.Size.Value == WindowSize.Medium ? "M" : "L";
        }

        // The game's own state: questions, settings and the shop own the keyboard then.
        static bool IsTyping()
        {
            TaskManager tm = MonoSingleton<TaskManager>.I;
            return tm != null && tm.IsWriting;
        }

        static bool GameMenuOpen()
        {
            TaskManager tm = MonoSingleton<TaskManager>.I;
            return tm != null && tm.LockState != LockState.Inactive && tm.LockState != LockState.Store;
        }

        // ---------------- the code editor ----------------

        /// <summary>Back from the editor to play.</summary>
        void LeaveEdit()
        {
            SaveNow();
            _mode = Mode.Play;
            _editShelf = false;
            Edit.ShowHelp = false;
            _dragging = false;
        }

        /// <summary>The editor's mouse: its buttons, the title row, the shelf and the code.</summary>
        void HandleEditMouse()
        {
            Vector2 mouse = MousePosition();
            EditView edit = Edit;
            bool over = Shown && _scale > 0 && _panel.Contains(mouse) && !IconBar.MouseOver;
            int fx = _scale > 0 ? Mathf.FloorToInt((mouse.x - _panel.x) / _scale) : -1;
            int fy = _scale > 0 ? Mathf.FloorToInt((mouse.y - _panel.y) / _scale) : -1;

            // Hover is tested only over the panel; elsewhere it is None, so releases there fire
            // nothing.
            _editHover = over ? edit.HitTest(fx, fy) : EditView.Button.None;
            UpdateDrag(mouse);
            ClickElsewhere(over);

            // Cleared here, before HandleEditKeys adds this frame's keys to the same input.
            _input.Clear();
            _input.Now = Time.unscaledTimeAsDouble;
            _input.MouseX = fx;
            _input.MouseY = fy;
            bool pressed = Input.GetMouseButtonDown(0) && over;
            if (pressed)
            {
                _hasKeys = true;                 // clicking the console takes its keys
                _lastTyped = Time.unscaledTime;  // a click is input too - no blink mid-edit

                // With help up, any press only closes it.
                if (edit.ShowHelp) edit.ShowHelp = false;
                else if (_editShelf && _editHover != EditView.Button.Cart)
                {
                    // Same shelf as the handheld's; the code under it stays, so changing carts never loses work.
                    int item = _shelf.Renaming ? -1 : _shelf.ItemAt(fx, fy);
                    if (item >= 0) { _shelf.Selected = item; ActivateShelf(); }
                    else if (!_shelf.Renaming) CloseShelf();
                }
                else if (fy < EditView.BarHeight)
                {
                    if (_editHover != EditView.Button.None) _editPressed = _editHover;
                    else PressTitleRow(mouse);
                }
                else if (fy < EditView.CodeTop + EditView.CodeHeight)
                {
                    _codePress = true;
                    _input.MouseDown = true;
                    // A second press close by in time and place is a double click.
                    bool twice = Time.unscaledTime - _lastClickTime < DoubleClick
                        && (mouse - _lastClickAt).sqrMagnitude < 25f;
                    _input.Clicks = twice ? 2 : 1;
                    _lastClickTime = twice ? -10f : Time.unscaledTime;
                    _lastClickAt = mouse;
                }
            }
            // Held only for a press that began on the code, so dragging in from the bar doesn't
            // select.
            _input.MouseHeld = _codePress && Input.GetMouseButton(0);
            if (Input.GetMouseButtonUp(0))
            {
                if (_editPressed != EditView.Button.None && _editHover == _editPressed) ClickEdit(_editPressed);
                _editPressed = EditView.Button.None;
                // MouseUp is reported only to end a press that began on the code.
                _input.MouseUp = _codePress;
                _codePress = false;
            }
            // The code scrolls with the wheel too (when nothing covers it)
            if (over && !edit.ShowHelp && !_editShelf && fy >= EditView.CodeTop) _input.Wheel = Input.mouseScrollDelta.y;
        }

        void ClickEdit(EditView.Button button)
        {
            double now = Time.unscaledTimeAsDouble;
            switch (button)
            {
                // The three tabs only show a message.
                case EditView.Button.SpritesTab: Edit.Say("drawing sprites comes in the next step", false, now, 4); break;
                case EditView.Button.MapTab: Edit.Say("making maps comes in the next step", false, now, 4); break;
                case EditView.Button.SoundsTab: Edit.Say("making sounds comes in a later step", false, now, 4); break;
                case EditView.Button.Cart:
                    if (_editShelf) CloseShelf(); else OpenShelf();
                    break;
                case EditView.Button.Run: RunFromEditor(); break;
                case EditView.Button.Help: Edit.ShowHelp = !Edit.ShowHelp; break;
                case EditView.Button.Size: NextSize(); break;
                case EditView.Button.Close: Close(); break;
            }
        }

        /// <summary>One editing session: pick back up where the last one left.</summary>
        void EnterEdit()
        {
            _mode = Mode.Edit;
            _card = Card.None;
            _editShelf = false;
            _hasKeys = true;
            _dragging = false;
            if (!ReferenceEquals(_editCart, _cart))
            {
                Edit.Code.Load(_cart?.Code ?? "");
                _editCart = _cart;
            }
            double now = Time.unscaledTimeAsDouble;
            if (_runner != null && _runner.Error != null)
            {
                Edit.Code.ErrorLine = _runner.ErrorLine;
                if (_runner.ErrorLine > 0) Edit.Code.GoTo(_runner.ErrorLine);
                // With no error line, only the message is shown.
                Edit.Say((_runner.ErrorLine > 0 ? "line " + _runner.ErrorLine + ": " : "") + _runner.Error,
                    true, now, 30);
            }
            else if (_cartBundled)
            {
                Edit.Say("this cart comes with soap box: changing it saves a copy in your carts",
                    false, now, 6);
            }
            _lastTyped = Time.unscaledTime;
        }

        /// <summary>Runs the edited code from a fresh start.</summary>
        void RunFromEditor()
        {
            SaveNow();
            Edit.Code.ErrorLine = 0;
            _mode = Mode.Play;
            _card = Card.None;
            _editShelf = false;
            Edit.ShowHelp = false;
            _hasKeys = true;
            _dragging = false;
            StartRunner();
        }

        void HandleEditKeys()
        {
            EditView edit = Edit;
            // Unfocused, ApplyCode still runs with this frame's mouse-only input, so clicks and
            // the wheel reach the code.
            if (!KeysToConsole) { ApplyCode(); return; }
            ReadTyping(_input);
            bool escape = Input.GetKeyDown(KeyCode.Escape);
            // ctrl+r and ctrl+s work everywhere, even with a pop-up open.
            if (_input.Ctrl && Input.GetKeyDown(KeyCode.R)) { RunFromEditor(); return; }
            if (_input.Ctrl && Input.GetKeyDown(KeyCode.S))
            {
                // On a bundled cart, ctrl+S makes the copy instead of saving.
                if (_cartBundled) MakeYours(true);
                else SaveNow(true);
            }

            if (edit.ShowHelp)
            {
                // Any key except a function key closes help, with nothing reaching the code.
                if (escape || (Input.anyKeyDown && !FunctionKeyDown())) edit.ShowHelp = false;
                return;                           // the code behind stays still
            }
            if (_editShelf)
            {
                if (_shelf.Renaming)
                {
                    if (escape) { _shelf.Renaming = false; _shelf.Version++; return; }
                    // FinishRename runs when the name field's Update returns true.
                    if (_shelf.Name.Update(_input)) FinishRename();
                    return;
                }
                if (escape) { CloseShelf(); return; }
                foreach (EditKey key in _input.Keys)
                {
                    if (key == EditKey.Up) _shelf.Move(-1);
                    else if (key == EditKey.Down) _shelf.Move(1);
                    else if (key == EditKey.Enter) { ActivateShelf(); return; }
                }
                return;
            }
            // Escape leaves the editor only when nothing covers the code.
            if (escape) { LeaveEdit(); return; }   // esc: back to the game
            ApplyCode();
        }

        void ApplyCode()
        {
            CodeEditor code = Edit.Code;
            int before = code.Version;
            code.Update(_input);
            if (code.CopyText != null) GUIUtility.systemCopyBuffer = code.CopyText;   // cut and copy
            if (code.Changed)
            {
                // The first change to a bundled cart tries to copy it, which is throttled after a
                // failure.
                if (_cartBundled) MakeYours(false);   // typing is enough to own the cart's file
                ScheduleSave();
            }
            // Keeps the cursor's eye open in RefreshEdit's blink while the text keeps changing.
            if (code.Version != before) _lastTyped = Time.unscaledTime;   // the eye stays open while it's typed
        }

        /// <summary>The frame's events, read now - the editor works on the frame it's drawn.</summary>
        void ReadTyping(EditorInput input)
        {
            bool ctrlHeld = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
                            || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
            bool altHeld = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)
                           || Input.GetKey(KeyCode.AltGr);
            // Ctrl with Alt is treated as typing, so AltGr characters aren't read as shortcuts.
            bool ctrl = ctrlHeld && !altHeld;           // ctrl+alt is typed text (@ on uk keyboards)
            input.Ctrl = ctrl;
            input.Shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

            // This frame's typed characters and keys.
            string typed = Input.inputString;
            for (int i = 0; i < typed.Length; i++)
            {
                char c = typed[i];
                // Backspace and Enter arrive as characters. Other control codes and DEL are
                // dropped, and nothing is typed while ctrl is held.
                if (c == '\b') input.Keys.Add(EditKey.Backspace);
                else if (c == '\n' || c == '\r') input.Keys.Add(EditKey.Enter);
                else if (c >= ' ' && c != 127 && !ctrl) input.Text.Append(c);
                // ctrl+letter codes are only valid as shortcuts; never type them in
            }
            // Each navigation key can add at most one key per frame.
            foreach (KeyValuePair<KeyCode, EditKey> pair in EditKeys)
                if (Repeat(pair.Key)) input.Keys.Add(pair.Value);

            if (ctrl)
            {
                input.Copy = Input.GetKeyDown(KeyCode.C);
                input.Cut = Input.GetKeyDown(KeyCode.X);
                if (Input.GetKeyDown(KeyCode.V))
                {
                    input.Paste = true;
                    input.Clipboard = GUIUtility.systemCopyBuffer ?? "";
                }
                // Ctrl+Shift+Z redoes; ctrl+Y redoes too.
                if (Input.GetKeyDown(KeyCode.Z)) { if (input.Shift) input.Redo = true; else input.Undo = true; }
                input.Redo |= Input.GetKeyDown(KeyCode.Y);
                input.SelectAll = Input.GetKeyDown(KeyCode.A);
            }
        }

        /// <summary>A key that repeats while held: once on press, then at a steady rate.</summary>
        readonly Dictionary<KeyCode, float> _repeatAt = new Dictionary<KeyCode, float>();

        static readonly KeyValuePair<KeyCode, EditKey>[] EditKeys =
        {
            new KeyValuePair<KeyCode, EditKey>(KeyCode.LeftArrow, EditKey.Left),
            new KeyValuePair<KeyCode, EditKey>(KeyCode.RightArrow, EditKey.Right),
            new KeyValuePair<KeyCode, EditKey>(KeyCode.UpArrow, EditKey.Up),
            new KeyValuePair<KeyCode, EditKey>(KeyCode.DownArrow, EditKey.Down),
            new KeyValuePair<KeyCode, EditKey>(KeyCode.Home, EditKey.Home),
            new KeyValuePair<KeyCode, EditKey>(KeyCode.End, EditKey.End),
            new KeyValuePair<KeyCode, EditKey>(KeyCode.PageUp, EditKey.PageUp),
            new KeyValuePair<KeyCode, EditKey>(KeyCode.PageDown, EditKey.PageDown),
            new KeyValuePair<KeyCode, EditKey>(KeyCode.Delete, EditKey.Delete),
            new KeyValuePair<KeyCode, EditKey>(KeyCode.Tab, EditKey.Tab),
        };

        bool Repeat(KeyCode key)
        {
            float now = Time.unscaledTime;
            if (Input.GetKeyDown(key)) { _repeatAt[key] = now + RepeatDelay; return true; }
            if (Input.GetKey(key) && _repeatAt.TryGetValue(key, out float at) && now >= at)
            { _repeatAt[key] = now + RepeatRate; return true; }
            if (!Input.GetKey(key)) _repeatAt.Remove(key);
            return false;
        }

        // ---------------- editor drawing ----------------

        float _lastClickTime = -10f;            // realtime of the last press on the code
        Vector2 _lastClickAt;
        /// <summary>
        /// Realtime of the last typing or click, the start of the blink cycle.
        /// </summary>
        float _lastTyped;
        /// <summary>
        /// -1 forces the first editor draw.
        /// </summary>
        long _editShows = -1;

        bool _editShelf;
        EditView.Button _editHover;
        EditView.Button _editPressed;
        bool _codePress;                        // a press that began over the code

        PixelTexture _editTexture;

        void RefreshEdit()
        {
            EditView edit = Edit;
            double now = Time.unscaledTimeAsDouble;
            // The eye is open for the first 0.6 s of each second since the last input: 1.3 s after
            // gives 0.3, open; 1.7 s gives 0.7, closed. It is always closed when unfocused.
            bool eyeOpen = KeysToConsole && (Time.unscaledTime - _lastTyped) % 1f < 0.6f;
            string title = CartTitle();
            // Each value is folded in by multiply-and-add, so a change in any of them gives a new
            // key.
            long key = edit.Code.Version;
            key = key * 31 + (int)_editHover;
            key = key * 2 + (eyeOpen ? 1 : 0);
            key = key * 2 + (edit.ShowHelp ? 1 : 0);
            key = key * 2 + (_editShelf ? 1 : 0);
            key = key * 131 + _shelf.Version;
            key = key * 131 + _shelf.Selected;
            key = key * 131 + _shelf.Name.Version;
            key = key * 2 + (_shelf.Renaming ? 1 : 0);
            // Included so the view redraws when a message runs out.
            key = key * 2 + (edit.Saying(now) ? 1 : 0);
            key = key * 131 + edit.Version;
            key = key * 4 + (int)S.Size.Value;
            key = key * 2 + (_cartBundled ? 1 : 0);
            if (key == _editShows && _editTitle == title) return;
            _editShows = key;
            _editTitle = title;

            edit.Draw(title, _cartBundled, SizeLabel(), _editHover, eyeOpen, now, _editShelf ? _shelf : null,
                _cartPath);
            // Uses the same palette table as the cart screen.
            _editTexture.Upload(edit.Canvas, _screenColours);
        }

        string _editTitle;

        /// <summary>
        /// Created on first use, which can come from a message shown in play mode.
        /// </summary>
        EditView Edit => _edit ?? (_edit = new EditView());
    }
}
