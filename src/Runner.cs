using System;
using System.Diagnostics;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Debugging;

namespace SoapBox
{
    /// <summary>
    /// Loads a cart, calls its bits of code at the right times, and draws the screen.
    ///
    /// How time works: every step of the game lasts exactly one 60th of a second, and programs written for
    /// this game expect to be called exactly that often, so that is how this is called. One step is called
    /// update (where the game moves on - reading the controls, working out what happens), and then one more
    /// step is called draw as long as the screen needs drawing again. A draw can come after one step or
    /// several steps.
    ///
    /// If the steps fall behind the clock, up to <see cref="MaxCatchUp"/> of them are run before the screen
    /// is drawn again, so a game slows down when the computer is slow rather than breaking.
    ///
    /// Nothing in here waits or sleeps; each call does as much work as its time budget allows and the rest
    /// carries on at the next call.
    /// </summary>
    internal sealed class Runner
    {
        private const int Tile = 8;
        private const int RepeatDelay = 15;
        private const int RepeatEvery = 4;

        /// <summary>The screen is always 192 x 128 pixels.</summary>
        public const int Width = 192, Height = 128;

        /// <summary>Where the screen's corner sits in the handheld.</summary>
        public const int Left = Handheld.ScreenX, Top = Handheld.ScreenY;

        /// <summary>How many update steps run for every second of game time.</summary>
        public const int UpdatesPerSecond = 60;

        /// <summary>
        /// How long one step is. The cart's clock (<see cref="Time"/>) counts finished steps, never a
        /// stopwatch, so it keeps exact time on every computer.
        /// </summary>
        private const double Step = 1.0 / UpdatesPerSecond;

        /// <summary>
        /// The most update steps run in a row while catching up before the screen is drawn again.
        /// </summary>
        private const int MaxCatchUp = 4;

        /// <summary>Never runs more than this many seconds behind the real clock; anything older is
        /// dropped, so a long pause costs game time rather than a burst of steps.</summary>
        private const double MaxBehind = 0.25;

        /// <summary>How many instructions the cart runs before MoonSharp pauses it so the limits can be
        /// checked.</summary>
        private const long CheckEvery = 5000;

        /// <summary>The deadline given to each single resume of the cart, in seconds.</summary>
        private const double StuckSeconds = 2;

        /// <summary>The longest one phase may take in total, in seconds, before the cart is stopped as
        /// hung.</summary>
        private const double GiveUpSeconds = 10;

        /// <summary>How much memory the cart may use, in bytes, on top of what was in use when it was
        /// loaded.</summary>
        private const long MemoryAllowance = 768L * 1024 * 1024;

        /// <summary>
        /// Runs the cart's main chunk and its _init, _update and _draw functions inside one coroutine, one
        /// command at a time, and yields a marker table after each so a finished phase can be told apart
        /// from a yield of the cart's own.
        /// </summary>
        private const string DriverCode =
            "\r\nlocal yield, main = coroutine.yield, ...\r\n" +
            "local done = {}\r\n" +
            "return done, function()\r\n" +
            "  local cmd = yield()\r\n" +
            "  while true do\r\n" +
            "    if cmd == 0 then main()\r\n" +
            "    elseif cmd == 1 then if _init then _init() end\r\n" +
            "    elseif cmd == 2 then if _update then _update() end\r\n" +
            "    elseif cmd == 3 then if _draw then _draw() end\r\n" +
            "    end\r\n" +
            "    cmd = yield(done)\r\n" +
            "  end\r\n" +
            "end";

        public readonly Cart Cart;
        private readonly Action<string> _log;

        private readonly long _memoryCeiling;
        private bool _resumeEmpty;
        /// <summary>
        /// Stopwatch ticks spent inside resumes of the current phase.
        /// </summary>
        private long _phaseRun;
        private bool _mainDone;
        private bool _initDone;
        private bool _needDraw;
        private int _updatesSinceDraw;
        /// <summary>
        /// Seconds of game time owed, never above MaxBehind.
        /// </summary>
        private double _behind;
        private long _updates;

        private int _held;
        private int _pressed;
        private int _mouseHeld;
        private int _mousePressed;
        private float _wheel;
        private readonly int[] _heldFor = new int[Controls.Count];

        public readonly Surface Screen = new Surface(Width, Height);
        public readonly Surface Shown = new Surface(Width, Height);
        public readonly Controls Controls = new Controls();
        private Phase _phase = Phase.None;

        public int ShownVersion { get; private set; }
        public string Error { get; private set; }
        public int ErrorLine { get; private set; }

        /// <summary>
        /// Reads this step's buttons and mouse.
        /// </summary>
        private void BeginUpdate()
        {
            // A button pressed since the last step counts as held for this step even if it was already let
            // go. Holding a button presses it again after RepeatDelay steps and then every RepeatEvery steps.
            int previous = Controls.Pressed;
            // Cleared right after it is read, so a press that arrives during this step is counted
            // at the next one.
            Controls.Pressed = 0;
            _held = Controls.Held | previous;
            _pressed = 0;
            for (var b = 0; b < Controls.Count; b++)
            {
                int bit = 1 << b;
                // _heldFor is 1 on the step of the press and grows by one for each step the button
                // stays held. Repeats fire when it reaches 16, 20, 24 and so on: 15 steps (a
                // quarter second) after the press, then 15 times a second.
                if ((previous & bit) != 0) { _pressed |= bit; _heldFor[b] = 1; }
                else if ((_held & bit) != 0) { _heldFor[b]++; if (_heldFor[b] > RepeatDelay && (_heldFor[b] - RepeatDelay - 1) % RepeatEvery == 0) _pressed |= bit; }
                else _heldFor[b] = 0;
            }

            // The same for the mouse buttons, and the wheel is taken and cleared.
            _mousePressed = Controls.MousePressed;
            Controls.MousePressed = 0;
            _mouseHeld = Controls.MouseHeld | _mousePressed;
            _wheel = Controls.Wheel;
            Controls.Wheel = 0;
        }

        public Runner(Cart cart, Action<string> log)
        {
            Cart = cart; _log = log;
            // The allowance is measured from the heap already in use at load: 768 MiB on top of
            // it.
            _memoryCeiling = GC.GetTotalMemory(false) + MemoryAllowance;
            Screen.Clear(0);
            Shown.Clear(0);

            _script = new Script(CoreModules.Preset_SoftSandbox);
            Register();
            try
            {
                DynValue body = _script.LoadString(cart.Code ?? "", null, "cart");
                // Running the driver chunk with the compiled cart as its vararg makes the cart its
                // main. This call only builds the done table and the driver function; none of the
                // cart runs yet.
                DynValue made = _script.Call(_script.LoadString(DriverCode, null, "driver"), body);
                _done = made.Tuple[0];
                _driver = _script.CreateCoroutine(made.Tuple[1]).Coroutine;

                // MoonSharp pauses the cart every CheckEvery instructions so that its time and memory can be
                // checked between resumes. The first resume only runs the driver up to its first yield.
                _driver.AutoYieldCounter = CheckEvery; _driver.Resume();
            }
            catch (InterpreterException e) { Fail(e); }
        }

        /// <summary>
        /// Moves the game on by <paramref name="seconds"/> of real time, running phases of the cart until it
        /// has caught up, has nothing left to do or has used up <paramref name="budget"/> seconds of real time.
        /// </summary>
        public void Tick(double seconds, double budget)
        {
            // _driver stays null when the cart fails to compile, and a stopped cart never runs
            // again.
            if (Error != null || _driver == null) return;
            // Negative time is ignored, and the debt is capped at MaxBehind (15 steps), so a long
            // pause costs at most a quarter second of catch-up.
            _behind = Math.Min(_behind + Math.Max(0, seconds), MaxBehind);
            long until = Stopwatch.GetTimestamp() + (long)(budget * Stopwatch.Frequency);
            while (Error == null)
            {
                if (_phase == Phase.None)
                {
                    // Main runs once, then _init once, both before any update and regardless of
                    // time owed.
                    if (!_mainDone) Begin(Phase.Main);
                    else if (!_initDone) Begin(Phase.Init);
                    else if (_behind >= Step && (!_needDraw || _updatesSinceDraw < MaxCatchUp))
                    {
                        // Reached only while a whole step is owed and either no draw is waiting or
                        // fewer than MaxCatchUp updates have run since the last draw. After four
                        // updates in a row, the draw goes first. The step is paid for as it
                        // begins, so an update spread over several Tick calls is not owed twice.
                        _behind -= Step;
                        // Controls are read once as the update begins, not again on later resumes
                        // of it.
                        BeginUpdate();
                        Begin(Phase.Update);
                    }
                    else if (_needDraw) Begin(Phase.Draw);
                    else return;
                }

                // False leaves _phase set, so the next Tick resumes the unfinished phase instead
                // of choosing a new one. After a failure Error is set and nothing runs again.
                if (!Run(until)) return;

                Phase finished = _phase;
                _phase = Phase.None;
                switch (finished)
                {
                    case Phase.Main:
                        _mainDone = true;
                        _needDraw = true;
                        break;
                    case Phase.Init:
                        _initDone = true;
                        _needDraw = true;
                        break;
                    case Phase.Update:
                        _updates++;
                        _updatesSinceDraw++;
                        _needDraw = true;
                        break;
                    case Phase.Draw:
                        _needDraw = false;
                        _updatesSinceDraw = 0;
                        // Shown changes only after a whole draw, so a reader never sees a
                        // half-drawn Screen. ShownVersion tells it a new frame is there.
                        Buffer.BlockCopy(Screen.Pixels, 0, Shown.Pixels, 0, Screen.Pixels.Length);
                        ShownVersion++;
                        break;
                }

                // The budget is checked only after a resume, so a Tick always gets at least one
                // resume even when its budget is already spent.
                if (Stopwatch.GetTimestamp() >= until) return;
            }
        }

        private void Begin(Phase phase)
        {
            _phase = phase;
            // A new phase starts with a resume carrying its number and a fresh GiveUpSeconds
            // count.
            _resumeEmpty = false;
            _phaseRun = 0;
        }

        /// <summary>
        /// Resumes the current phase until it finishes (true) or fails or runs out of time (false).
        /// </summary>
        private bool Run(long until)
        {
            while (true)
            {
                long start = Stopwatch.GetTimestamp();
                // The deadline is per resume. It and the memory ceiling are set only while the
                // cart runs, and they are cleared in finally even when the cart fails.
                SoapBoxLimits.Deadline = start + (long)(StuckSeconds * Stopwatch.Frequency);
                SoapBoxLimits.MemoryCeiling = _memoryCeiling;
                DynValue result;
                try
                {
                    // A forced pause is continued with no values. Only the first resume of a phase
                    // passes the phase number, which the driver's yield hands back as cmd.
                    result = _resumeEmpty ? _driver.Resume() : _driver.Resume(DynValue.NewNumber((int)_phase));
                }
                catch (InterpreterException e)
                {
                    Fail(e);
                    return false;
                }
                catch (Exception e)
                {
                    // An IndexOutOfRangeException from the interpreter is reported as runaway
                    // recursion. These errors carry no cart line, so the full exception goes to
                    // the log.
                    Fail(e is IndexOutOfRangeException ? "too many functions inside each other (does one call itself forever?)" : e.Message, 0);
                    _log?.Invoke("Cart stopped: " + e);
                    return false;
                }
                finally
                {
                    SoapBoxLimits.Deadline = 0;
                    SoapBoxLimits.MemoryCeiling = 0;
                }

                long end = Stopwatch.GetTimestamp();
                // Only time spent inside resumes counts, not the gaps between Ticks.
                _phaseRun += end - start;
                CoroutineState state = _driver.State;
                if (state == CoroutineState.Suspended)
                {
                    _resumeEmpty = false;
                    // Every finished phase yields the driver's own done table, compared by
                    // reference. Any other plain yield can only come from the cart calling
                    // coroutine.yield itself, and would otherwise be taken as a finished phase.
                    if (result.Type != DataType.Table || result.Table != _done.Table)
                    {
                        Fail("coroutine.yield() was called outside a coroutine", 0);
                        return false;
                    }
                    return true;
                }
                // Any other state means the driver cannot be resumed again.
                if (state != CoroutineState.ForceSuspended)
                {
                    Fail("the cart stopped running", 0);
                    return false;
                }

                // Paused by MoonSharp part way through: carry on where it stopped.
                _resumeEmpty = true;
                // GiveUpSeconds is counted across every resume of the phase, over any number of
                // Ticks.
                if (_phaseRun > (long)(GiveUpSeconds * Stopwatch.Frequency))
                {
                    Fail("this took too long (is there a loop that never ends?)", CurrentLine());
                    return false;
                }
                // Out of budget part way through a phase. _resumeEmpty stays true, so the next
                // Tick continues the same pause.
                if (end >= until) return false;
            }
        }

        /// <summary>The line of the cart's own code that is running now, or 0 if it cannot be told.</summary>
        private int CurrentLine()
        {
            try
            {
                // The line comes from the first frame found in the chunk named cart, so driver
                // frames are skipped.
                foreach (WatchItem item in _driver.GetStackTrace(0))
                {
                    SourceRef at = item.Location;
                    if (at != null && _script.GetSourceCode(at.SourceIdx)?.Name == "cart") return at.FromLine;
                }
            }
            catch (Exception) { }
            return 0;
        }

        private void Fail(InterpreterException e)
        {
            string message = e.DecoratedMessage ?? e.Message;
            int line = 0;
            // Messages about the cart's own code look like "cart:(line,column...): message".
            if (message.StartsWith("cart:(", StringComparison.Ordinal))
            {
                // For "cart:(12,4-9): attempt to call a nil value" the comma is at index 8, so the
                // line is "12" and the message becomes "attempt to call a nil value". A line that
                // does not parse stays 0.
                int comma = message.IndexOf(',');
                int close = message.IndexOf("):", StringComparison.Ordinal);
                if (comma > 6 && int.TryParse(message.Substring(6, comma - 6), out int at)) line = at;
                if (close > 0) message = message.Substring(close + 2).Trim();
            }
            Fail(message, line);
        }

        private void Fail(string message, int line)
        {
            // Only the first error is kept; later ones are ignored.
            if (Error != null) return;
            Error = string.IsNullOrWhiteSpace(message) ? "something went wrong" : message;
            ErrorLine = line;
            _phase = Phase.None;
            _log?.Invoke(line > 0 ? string.Format("Cart error on line {0}: {1}", line, Error) : "Cart error: " + Error);
        }

        private readonly Script _script;
        private readonly Coroutine _driver;
        private readonly DynValue _done;
        private int _cursorX, _cursorY;
        private int _pen = 3;
        private Random _random = new Random();

        private static void Set(Table into, string name, Func<CallbackArguments, DynValue> f) =>
            into[name] = DynValue.NewCallback((ScriptExecutionContext _, CallbackArguments args) => f(args), name);

        private static bool Has(CallbackArguments a, int i) => i < a.Count && !a[i].IsNil();

        private static double Num(CallbackArguments a, int i, double fallback = 0) =>
            i >= a.Count ? fallback : (a[i].Type == DataType.Number ? a[i].Number : a[i].CastToNumber() ?? fallback);

        private static int Int(CallbackArguments a, int i, int fallback = 0)
        {
            double n = Num(a, i, fallback);
            // Clamped to plus or minus a billion before the cast, so huge values and infinities
            // cannot overflow int. The value is floored, so -2.5 gives -3. NaN gives 0, not the
            // fallback.
            return double.IsNaN(n) ? 0 : (int)Math.Floor(Math.Max(-1e9, Math.Min(1e9, n)));
        }

        /// <summary>
        /// Colours wrap into 0 to 15 (17 is 1, -1 is 15). A missing colour uses the pen.
        /// </summary>
        private int Colour(CallbackArguments a, int i) => Has(a, i) ? Int(a, i) & 15 : _pen;
        private static bool Bool(CallbackArguments a, int i) => i < a.Count && a[i].CastToBool();

        private static int Button(DynValue v)
        {
            // Buttons are 0 to 5, floored, or a name from Controls.Names in any letter case.
            // Anything else is -1 and reads as not pressed.
            if (v.Type == DataType.Number) { int b = (int)Math.Floor(v.Number); return b < 0 || b >= Controls.Count ? -1 : b; }
            return v.Type == DataType.String ? Array.IndexOf(Controls.Names, v.String.Trim().ToLowerInvariant()) : -1;
        }

        /// <summary>
        /// The sprite sheet is 128 by 128 pixels: 16 by 16 sprites of 8 pixels.
        /// </summary>
        private static bool InSheet(int x, int y) => x >= 0 && y >= 0 && x < Cart.SheetSize && y < Cart.SheetSize;
        /// <summary>
        /// The map is 128 cells wide and 64 tall.
        /// </summary>
        private static bool InMap(int x, int y) => x >= 0 && y >= 0 && x < Cart.MapWidth && y < Cart.MapHeight;

        /// <summary>
        /// Puts the cart's built-in functions into its globals.
        /// </summary>
        void Register()
        {

            // Graphics
            Set(_script.Globals, "cls", args =>
            {
                Screen.Clear(Has(args, 0) ? Int(args, 0) & 15 : 0);
                _cursorX = _cursorY = 0;
                return DynValue.Nil;
            });
            Set(_script.Globals, "color", args => { int old = _pen; if (Has(args, 0)) _pen = Int(args, 0) & 15; return DynValue.NewNumber(old); });
            Set(_script.Globals, "pset", args => { Screen.Pset(Int(args, 0), Int(args, 1), Colour(args, 2)); return DynValue.Nil; });
            Set(_script.Globals, "pget", args => DynValue.NewNumber(Screen.Pget(Int(args, 0), Int(args, 1)) & 15));
            Set(_script.Globals, "line", args => { Screen.Line(Int(args, 0), Int(args, 1), Int(args, 2), Int(args, 3), Colour(args, 4)); return DynValue.Nil; });
            Set(_script.Globals, "rect", args => { Screen.Rect(Int(args, 0), Int(args, 1), Int(args, 2), Int(args, 3), Colour(args, 4)); return DynValue.Nil; });
            Set(_script.Globals, "rectf", args => { Screen.RectFill(Int(args, 0), Int(args, 1), Int(args, 2), Int(args, 3), Colour(args, 4)); return DynValue.Nil; });
            Set(_script.Globals, "rrect", args => { Screen.RoundRect(Int(args, 0), Int(args, 1), Int(args, 2), Int(args, 3), Int(args, 4), Colour(args, 5)); return DynValue.Nil; });
            Set(_script.Globals, "rrectf", args => { Screen.RoundRectFill(Int(args, 0), Int(args, 1), Int(args, 2), Int(args, 3), Int(args, 4), Colour(args, 5)); return DynValue.Nil; });
            Set(_script.Globals, "circ", args => { Screen.Circ(Int(args, 0), Int(args, 1), Int(args, 2), Colour(args, 3)); return DynValue.Nil; });
            Set(_script.Globals, "circf", args => { Screen.CircFill(Int(args, 0), Int(args, 1), Int(args, 2), Colour(args, 3)); return DynValue.Nil; });
            Set(_script.Globals, "print", args =>
            {
                string text = args.Count > 0 ? args[0].ToPrintString() : "";
                int size = Math.Max(1, Math.Min(8, Has(args, 4) ? Int(args, 4) : 1));
                int lines = 1;
                foreach (char ch in text) if (ch == '\n') lines++;
                if (Has(args, 1) || Has(args, 2)) return DynValue.NewNumber(Screen.Print(text, Int(args, 1), Int(args, 2), Colour(args, 3), size));

                int end = Screen.Print(text, _cursorX, _cursorY, Colour(args, 3), size);
                // Only unpositioned prints move the cursor down, by 10 pixels per line times the
                // size. Two lines at size 2 move it 40.
                _cursorY += lines * (10 * size); return DynValue.NewNumber(end);
            });

            // Pictures and their maps
            Set(_script.Globals, "spr", args =>
            {
                int n = Int(args, 0) & 255;
                int w = Math.Max(1, Has(args, 3) ? Int(args, 3) : 1), h = Math.Max(1, Has(args, 4) ? Int(args, 4) : 1);
                // Sprite n sits at column n % 16 and row n / 16, so sprite 37 starts at (40, 16).
                // The size is kept between one sprite and the whole sheet.
                Screen.Blit(Cart.Sprites, (n % 16) * Tile, (n / 16) * Tile, Math.Min(w * Tile, Cart.SheetSize), Math.Min(h * Tile, Cart.SheetSize), Int(args, 1), Int(args, 2), Bool(args, 5), Bool(args, 6));
                return DynValue.Nil;
            });
            Set(_script.Globals, "sspr", args =>
            {
                int w = Int(args, 2), h = Int(args, 3);
                Screen.BlitScaled(Cart.Sprites, Int(args, 0), Int(args, 1), w, h, Int(args, 4), Int(args, 5), Has(args, 6) ? Int(args, 6) : w, Has(args, 7) ? Int(args, 7) : h, Bool(args, 8), Bool(args, 9));
                return DynValue.Nil;
            });
            Set(_script.Globals, "map", args =>
            {
                int cx = Int(args, 0), cy = Int(args, 1), tx = Int(args, 2), ty = Int(args, 3);
                // The default 24 by 16 cells of 8 pixels cover the 192 by 128 screen exactly.
                int cols = Has(args, 4) ? Int(args, 4) : 24, rows = Has(args, 5) ? Int(args, 5) : 16;
                int flag = Has(args, 6) ? Int(args, 6) & 255 : 0;
                for (var y = 0; y < rows; y++)
                    for (var x = 0; x < cols; x++)
                    {
                        int mx = cx + x, my = cy + y;
                        if (!InMap(mx, my)) continue;
                        int n = Cart.Map[my * Cart.MapWidth + mx];
                        // Cell value 0 is never drawn. With a flag mask, only sprites that share
                        // one of its bits are drawn.
                        if (n == 0 || (flag != 0 && (Cart.Flags[n] & flag) == 0)) continue;
                        Screen.Blit(Cart.Sprites, (n % 16) * Tile, (n / 16) * Tile, Tile, Tile, tx + x * Tile, ty + y * Tile, false, false);
                    }
                return DynValue.Nil;
            });
            Set(_script.Globals, "camera", args => { Screen.CameraX = Int(args, 0); Screen.CameraY = Int(args, 1); return DynValue.Nil; });
            Set(_script.Globals, "clip", args =>
            {
                if (Has(args, 0)) Screen.Clip(Int(args, 0), Int(args, 1), Has(args, 2) ? Int(args, 2) : Width, Has(args, 3) ? Int(args, 3) : Height);
                else Screen.ClipOff();
                return DynValue.Nil;
            });

            // The palette. pal(c, d) draws colour c as d from now on, pal(c) puts c back and pal() puts all
            // of them back.
            Set(_script.Globals, "pal", args =>
            {
                if (Has(args, 0)) Screen.DrawColours[Int(args, 0) & 15] = (byte)(Has(args, 1) ? Int(args, 1) & 15 : Int(args, 0) & 15);
                else for (var i = 0; i < Palette.Count; i++) Screen.DrawColours[i] = (byte)i;
                return DynValue.Nil;
            });

            // Which colours are see-through. palt() makes only colour 0 see-through again.
            Set(_script.Globals, "palt", args =>
            {
                // palt(c) alone makes c see-through; palt(c, false) makes it solid.
                if (Has(args, 0)) Screen.SeeThrough[Int(args, 0) & 15] = !Has(args, 1) || args[1].CastToBool();
                else for (var i = 0; i < Palette.Count; i++) Screen.SeeThrough[i] = i == 0;
                return DynValue.Nil;
            });
            Set(_script.Globals, "sget", args => { int x = Int(args, 0), y = Int(args, 1); return DynValue.NewNumber(InSheet(x, y) ? Cart.Sprites.Pixels[y * Cart.SheetSize + x] & 15 : 0); });
            Set(_script.Globals, "sset", args => { int x = Int(args, 0), y = Int(args, 1); if (InSheet(x, y)) Cart.Sprites.Pixels[y * Cart.SheetSize + x] = (byte)Colour(args, 2); return DynValue.Nil; });
            Set(_script.Globals, "fget", args =>
            {
                int f = Cart.Flags[Int(args, 0) & 255];
                if (!Has(args, 1)) return DynValue.NewNumber(f);
                // The bit index wraps into 0 to 7, so fget(n, 9) reads bit 1.
                return DynValue.NewBoolean((f & (1 << (Int(args, 1) & 7))) != 0);
            });
            Set(_script.Globals, "fset", args =>
            {
                int n = Int(args, 0) & 255;
                // With three arguments, one bit is set or cleared, and a nil third argument clears
                // it. With two, all eight bits are replaced.
                if (args.Count >= 3) { int bit = 1 << (Int(args, 1) & 7); Cart.Flags[n] = (byte)(args[2].CastToBool() ? Cart.Flags[n] | bit : Cart.Flags[n] & ~bit); }
                else Cart.Flags[n] = (byte)(Int(args, 1) & 255);
                return DynValue.Nil;
            });
            Set(_script.Globals, "mget", args => { int x = Int(args, 0), y = Int(args, 1); return DynValue.NewNumber(InMap(x, y) ? Cart.Map[y * Cart.MapWidth + x] : 0); });
            Set(_script.Globals, "mset", args => { int x = Int(args, 0), y = Int(args, 1); if (InMap(x, y)) Cart.Map[y * Cart.MapWidth + x] = (byte)(Int(args, 2) & 255); return DynValue.Nil; });

            // Controls
            Set(_script.Globals, "btn", args => !Has(args, 0) ? DynValue.NewNumber(_held) : DynValue.NewBoolean(Button(args[0]) is int b && b >= 0 && (_held & (1 << b)) != 0));
            Set(_script.Globals, "btnp", args => !Has(args, 0) ? DynValue.NewNumber(_pressed) : DynValue.NewBoolean(Button(args[0]) is int b && b >= 0 && (_pressed & (1 << b)) != 0));
            Set(_script.Globals, "mouse", args => DynValue.NewTuple(
                DynValue.NewNumber(Controls.MouseX), DynValue.NewNumber(Controls.MouseY),
                DynValue.NewBoolean((_mouseHeld & 1) != 0), DynValue.NewBoolean((_mouseHeld & 2) != 0), DynValue.NewNumber(_wheel)));
            // Defaults to button 0; only buttons 0 and 1 are read.
            Set(_script.Globals, "mousep", args => { int b = Has(args, 0) ? Int(args, 0) : 0; return DynValue.NewBoolean(b >= 0 && b < 2 && (_mousePressed & (1 << b)) != 0); });

            // Sound does not exist yet, but the functions are here so a cart that asks for a sound still runs.
            Set(_script.Globals, "sfx", args => DynValue.Nil);
            Set(_script.Globals, "music", args => DynValue.Nil);

            // Maths

            // Picks at random. `rnd()` is between 0 and 1, `rnd(5)` is 0 to 5 and `rnd({ ... })` is one of the things
            // in the table.
            Set(_script.Globals, "rnd", args =>
            {
                if (args.Count > 0 && args[0].Type == DataType.Table)
                {
                    // Picks an index from 1 to the table's length. An empty table gives nil.
                    Table t = args[0].Table; int n = t.Length; return n <= 0 ? DynValue.Nil : t.Get(_random.Next(n) + 1);
                }
                // NextDouble is at least 0 and below 1, so rnd(5) is at least 0 and below 5. With
                // no argument, the upper limit is 1.
                return DynValue.NewNumber(_random.NextDouble() * Num(args, 0, 1));
            });
            // The same seed repeats the same sequence. Until srand is called, the generator is
            // unseeded and differs on each run.
            Set(_script.Globals, "srand", args => { _random = new Random(Int(args, 0)); return DynValue.Nil; });
            Set(_script.Globals, "flr", args => DynValue.NewNumber(Math.Floor(Num(args, 0))));
            Set(_script.Globals, "ceil", args => DynValue.NewNumber(Math.Ceiling(Num(args, 0))));
            Set(_script.Globals, "abs", args => DynValue.NewNumber(Math.Abs(Num(args, 0))));
            Set(_script.Globals, "sgn", args => DynValue.NewNumber(Num(args, 0) < 0 ? -1 : 1));
            Set(_script.Globals, "min", args => DynValue.NewNumber(Math.Min(Num(args, 0), Num(args, 1))));
            Set(_script.Globals, "max", args => DynValue.NewNumber(Math.Max(Num(args, 0), Num(args, 1))));
            // Takes the middle of three values in any order: mid(5, 1, 3) is max(1, min(5, 3)) =
            // 3.
            Set(_script.Globals, "mid", args => { double a = Num(args, 0), b = Num(args, 1), c = Num(args, 2); return DynValue.NewNumber(Math.Max(Math.Min(a, b), Math.Min(Math.Max(a, b), c))); });
            // Negative input gives 0 rather than NaN.
            Set(_script.Globals, "sqrt", args => DynValue.NewNumber(Math.Sqrt(Math.Max(0, Num(args, 0)))));
            Set(_script.Globals, "sin", args => DynValue.NewNumber(Math.Sin(Num(args, 0))));
            Set(_script.Globals, "cos", args => DynValue.NewNumber(Math.Cos(Num(args, 0))));
            Set(_script.Globals, "atan2", args => DynValue.NewNumber(Math.Atan2(Num(args, 0), Num(args, 1))));
            Set(_script.Globals, "time", args => DynValue.NewNumber(Time));
            Set(_script.Globals, "log", args => { var line = new System.Text.StringBuilder(); for (var i = 0; i < args.Count; i++) { if (i > 0) line.Append(' '); line.Append(args[i].ToPrintString()); } _log?.Invoke("cart: " + line); return DynValue.Nil; });
            // The count covers the whole managed heap in kilobytes, not only the cart's own use.
            // Any other argument gives 0.
            Set(_script.Globals, "collectgarbage", args => DynValue.NewNumber(Has(args, 0) && args[0].CastToString() == "count" ? GC.GetTotalMemory(false) / 1024.0 : 0));
        }

        /// <summary>
        /// Seconds of game time: the number of finished update steps times <see cref="Step"/>.
        /// </summary>
        public double Time => _updates * Step;

        /// <summary>Whether the current phase has been running for more than a second.</summary>
        public bool Busy => _phase != Phase.None && _phaseRun > Stopwatch.Frequency;

        private enum Phase
        {
            None = -1,
            /// <summary>
            /// Main to Draw are the cmd numbers DriverCode checks, since (int)_phase is what it
            /// receives. None is never sent.
            /// </summary>
            Main = 0,
            Init = 1,
            Update = 2,
            Draw = 3,
        }
    }
}
