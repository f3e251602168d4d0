// Stand-in for ScriptHookVDotNet's v3 API and the game behind it: not the real ScriptHookVDotNet3.dll.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace GTA
{
    public abstract class Script
    {
        // The game's script host runs every script created in the current world
        protected Script()
        {
            Host.scripts.Add(this);
        }

        public event EventHandler Tick;

        public event KeyEventHandler KeyDown;

        // The stand-in's game runs on one thread, so the script's pause is the whole game's
        public static void Wait(int ms)
        {
            Thread.Sleep(ms);
        }

        internal void RaiseTick()
        {
            Tick?.Invoke(this, EventArgs.Empty);
        }

        internal void RaiseKeyDown(KeyEventArgs e)
        {
            KeyDown?.Invoke(this, e);
        }
    }

    public static class Game
    {
        public static Player Player { get; internal set; }

        public static bool IsControlJustPressed(Control control)
        {
            return Host.pressedControl == control;
        }

        public static bool IsKeyPressed(Keys key)
        {
            // Only the one key the host holds counts here; the library reports each key's own
            // state.
            return Host.heldKey == key;
        }
    }

    // The game's own part, for the example and the tests: a fresh world with the player in it,
    // the frames that drive the running scripts, keys and controls pressed, and what was drawn and posted
    public static class Host
    {
        private const int FRAME_MS = 16;

        internal static readonly List<Script> scripts = new List<Script>();
        internal static Keys heldKey = Keys.None;
        internal static Control? pressedControl;
        private static readonly List<Tuple<float, string>> drawn = new List<Tuple<float, string>>();

        // Notifications posted since the host last cleared them
        public static List<string> Notifications { get; } = new List<string>();

        // The lines drawn on the last frame, top to bottom
        public static List<string> DrawnLines
        {
            get { return drawn.OrderBy(line => line.Item1).Select(line => line.Item2).ToList(); }
        }

        // A world with nothing but the player standing at its centre, facing north, unarmed
        public static void NewWorld()
        {
            scripts.Clear();
            World.entities.Clear();
            drawn.Clear();
            Notifications.Clear();
            Game.Player = new Player(new Ped());
        }

        // Frames with the key held for that long, at least one: KeyDown, then Tick
        public static void Hold(Keys key, int milliseconds = 0)
        {
            heldKey = key;
            Run(milliseconds);
            heldKey = Keys.None;
        }

        // One frame in which the control was just pressed
        public static void Press(Control control)
        {
            pressedControl = control;
            RunFrame();
            pressedControl = null;
        }

        // Frames, one after another, for that long
        public static void Run(int milliseconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            do
            {
                RunFrame();
                Thread.Sleep(FRAME_MS);
            }
            while (clock.ElapsedMilliseconds < milliseconds);
        }

        internal static void Draw(float y, string text)
        {
            drawn.Add(Tuple.Create(y, text));
        }

        private static void RunFrame()
        {
            drawn.Clear();
            foreach (Script script in scripts.ToList())
            {
                if (heldKey != Keys.None)
                    script.RaiseKeyDown(new KeyEventArgs(heldKey));
                script.RaiseTick();
            }
        }
    }
}
