using System;
using System.IO;
using BlockMerger;
using Godot;
using Host;
using Merge;
using Renvelin;

namespace BlockMerger.Tests
{
    /// <summary>Starts Main on the stand-in's tree as the host does, in a fresh user folder.</summary>
    internal static class Game
    {
        public static GameHost Start(Action<ConfigData> config = null, SaveState autosave = null)
        {
            string dir = Path.Combine(TestSetup.UserDir, Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("GODOT_USER_DIR", dir);
            if (config != null)
            {
                var data = new ConfigData();
                config(data);
                ConfigSaver.SaveConfig(data);
            }
            if (autosave != null) Storage.saveToFile("blockmerger-autosave", autosave);
            var host = new GameHost();
            host.Frames(30);
            return host;
        }

        public static Main Main(this GameHost host) => (Main)host.Scene;

        public static GameState State(this GameHost host) => host.Main().saveState.current();

        public static bool Exists(string name) => new Godot.File().FileExists("user://" + name + ".save");

        public static SaveState SavedGame(string name = "blockmerger-autosave") => Storage.loadFromFileRaw<SaveState>(name);

        /// <summary>A run on a board made by hand: blocks given as (x, y, size, gold).</summary>
        public static SaveState Board(int growMode, Point size, params (int x, int y, int size, bool gold)[] blocks) =>
            Board(growMode, size, System.Array.ConvertAll(blocks, b => (new[] { new Point(b.x, b.y) }, b.size, b.gold)));

        /// <summary>Blocks given as their cells, or as a square of the given size at one cell.</summary>
        public static SaveState Board(int growMode, Point size, params (Point[] cells, int size, bool gold)[] blocks)
        {
            var save = new SaveState { growMode = growMode };
            var state = new GameState { growMode = growMode, gridSize = size, gridPos = new Point(-size.x / 2, -size.y / 2) };
            state.toolTokens.AddRange(new[] { 1, 1, 1 });
            state.toolsUsed.AddRange(new[] { 0, 0, 0 });
            foreach (var b in blocks)
            {
                if (b.cells.Length > 1) state.spawnAsOneBlock(new System.Collections.Generic.List<Point>(b.cells), b.gold, false);
                else state.spawnCompositeBlock(b.cells[0], b.size, b.gold, false);
            }
            save.pushNewState(state);
            return save;
        }

        /// <summary>The viewport coordinates of a cell's centre, as the host's touch commands take them.</summary>
        public static string Cell(this GameHost host, int x, int y, float dx = 0, float dy = 0)
        {
            Vector2 at = host.Main().container.ToGlobal(host.Main().gridView.gridToTilePos(new Point(x, y))) + new Vector2(dx, dy);
            return at.x.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + at.y.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>The first direction that moves something on this board, if any.</summary>
        public static string ValidKey(GameState state)
        {
            string[] keys = { "ui_up", "ui_down", "ui_left", "ui_right" };
            for (int i = 0; i < 4; i++)
                if (GameState.gameplayDeepCopy(state, false).movePlayer(Point.DIRS[i], false, default(Point), true).isValidMove())
                    return keys[i];
            return null;
        }
    }
}
