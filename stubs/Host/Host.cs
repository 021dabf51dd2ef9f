// Stand-in for the engine's own part: starts the main scene (Main) or RegTest on the Godot
// stand-in's SceneTree, binds the classes the unwritten scenes would give, and feeds it input typed
// one command a line. A frame (1/60 s) runs after each command.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BlockMerger.tutorial;
using Godot;

namespace Host
{
    public class GameHost
    {
        /// <summary>
        /// Each frame advances by this fixed sixtieth of a second, where Godot passes the time that
        /// has really elapsed.
        /// </summary>
        public const float FrameTime = 1f / 60f;

        public SceneTree Tree { get; }
        public Node Scene { get; }
        private Vector2 lastTouch;

        /// <summary>What the unwritten scenes would give to a node or a scene.</summary>
        public static void BindScenes()
        {
            SceneBindings.Nodes["PausePanel"] = typeof(PausePanel);
            SceneBindings.Nodes["TitleScreenPanel"] = typeof(TitleScreenPanel);
            SceneBindings.Nodes["CoolBtn"] = typeof(BouncyButton);
            SceneBindings.Nodes["EnterNamePanel"] = typeof(EnterNamePanel);
            SceneBindings.Scenes["res://Main.tscn"] = typeof(Main);
            SceneBindings.Scenes["res://RegTest.tscn"] = typeof(RegTest);
            var tutorials = new Dictionary<string, Type>
            {
                ["tut_swipe"] = typeof(TutMove), ["tut_peek"] = typeof(TutPeek), ["tut_tap"] = typeof(TutTapBlock),
                ["tut_undo"] = typeof(TutUndo), ["tut_merge"] = typeof(TutMerge), ["tut_merge2"] = typeof(TutMerge2),
                ["tut_hammer_1"] = typeof(TutHammer1), ["tut_freeze_1"] = typeof(TutFreeze1), ["tut_freeze_2"] = typeof(TutFreeze2),
                ["tut_anchor"] = typeof(TutAnchor), ["tut_strict"] = typeof(TutStrict), ["tut_link_1"] = typeof(TutLink),
                ["tut_link_2"] = typeof(TutLink2), ["tut_unlock_base"] = typeof(TutUnlock),
                ["tut_unlock_hammer"] = typeof(TutUnlock), ["tut_unlock_freeze"] = typeof(TutUnlock),
                ["tut_unlock_anchor"] = typeof(TutUnlock), ["tut_unlock_gold"] = typeof(TutUnlock),
                ["tut_unlock_size8"] = typeof(TutSize8), ["tut_unlock_size16"] = typeof(TutSize16),
            };
            foreach (var kv in tutorials) SceneBindings.Scenes["res://tutorial/" + kv.Key + ".tscn"] = kv.Value;
        }

        public GameHost(bool regTest = false)
        {
            BindScenes();
            Tree = new SceneTree();
            Scene = GD.Load<PackedScene>(regTest ? "res://RegTest.tscn" : "res://Main.tscn").Instance();
            Scene.Name = regTest ? "RegTest" : "Main";
            if (!regTest)
            {
                // The board sits at the viewport's centre, as the main scene places it.
                Scene.AddChild(new Node2D { Name = "content", Position = Tree.Root.Size / 2 });
                // The tutorial popup's layer is hidden until a tutorial opens.
                Scene.AddChild(new Control { Name = "Tutorial", Visible = false });
            }
            Tree.Root.AddChild(Scene);
        }

        public bool Quitting => Tree.Quitting;

        public void Frame() => Tree.Iteration(FrameTime);

        public void Frames(int count)
        {
            for (int i = 0; i < count && !Tree.Quitting; i++) Frame();
        }

        public Node Node(string path) => Scene.GetNode(path);

        /// <summary>Runs one command and then a frame; returns what it has to say.</summary>
        public List<string> Run(string line)
        {
            var output = new List<string>();
            var words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return output;
            switch (words[0])
            {
                case "key":
                    Tree.PushInput(new InputEventKey { Action = words[1], Pressed = true });
                    Tree.PushInput(new InputEventKey { Action = words[1], Pressed = false });
                    break;
                case "touch":
                    lastTouch = Position(words);
                    Tree.PushInput(new InputEventScreenTouch { Position = lastTouch, Pressed = true });
                    break;
                case "drag":
                    var to = Position(words);
                    Tree.PushInput(new InputEventScreenDrag { Position = to, Relative = to - lastTouch });
                    lastTouch = to;
                    break;
                case "release":
                    lastTouch = Position(words);
                    Tree.PushInput(new InputEventScreenTouch { Position = lastTouch, Pressed = false });
                    break;
                case "click":
                    output.Add(Click(words[1]));
                    break;
                case "type":
                    var edit = Scene.GetNode<LineEdit>(words[1]);
                    edit.Text = words.Length > 2 ? words[2] : "";
                    edit.EmitSignal("text_changed", edit.Text);
                    break;
                case "submit":
                    var field = Scene.GetNode<LineEdit>(words[1]);
                    field.EmitSignal("text_entered", field.Text);
                    break;
                case "emit":
                    var parts = line.Trim().Split(new[] { ' ' }, 4, StringSplitOptions.RemoveEmptyEntries);
                    var args = parts.Length > 3 ? Arguments(parts[3]) : new object[0];
                    Scene.GetNode(parts[1]).EmitSignal(parts[2], args);
                    break;
                case "wait":
                    Frames((int)Math.Round(float.Parse(words[1], CultureInfo.InvariantCulture) * 60) - 1);
                    break;
                case "show":
                    output.AddRange(Show());
                    break;
                case "quit":
                    Tree.Root.PropagateNotification(MainLoop.NotificationWmQuitRequest);
                    // The quit request always ends the run here; in Godot the tree quits on it by
                    // itself only while auto-accept-quit is on, which is its default.
                    Tree.Quit();
                    break;
                default:
                    output.Add("unknown command: " + words[0]);
                    return output;
            }
            Frame();
            return output;
        }

        private static Vector2 Position(string[] words)
        {
            var xy = string.Join(" ", words.Skip(1)).Split(' ');
            return new Vector2(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture));
        }

        private string Click(string path)
        {
            var button = Scene.GetNode<BaseButton>(path);
            if (!button.IsVisibleInTree()) return "not visible: " + path;
            if (button.Disabled) return "disabled: " + path;
            button.EmitSignal("button_down");
            button.EmitSignal("button_up");
            // The scene made a button a toggle button where the game listens to its toggled signal.
            // As in Godot, a toggle button flips and says so before it emits pressed.
            if (button.ToggleMode || button.GetSignalConnectionList("toggled").Count > 0)
            {
                button.Pressed = !button.Pressed;
                button.EmitSignal("toggled", button.Pressed);
            }
            button.EmitSignal("pressed");
            return "clicked: " + path;
        }

        /// <summary>JSON values as the scenes' scripts would pass them: whole numbers are ints.</summary>
        private static object[] Arguments(string json)
        {
            var parsed = JSON.Parse("[" + json.Trim().Replace("} {", "},{").Replace("] [", "],[") + "]");
            if (parsed.Error != Error.Ok) throw new FormatException("Bad JSON arguments: " + parsed.ErrorString);
            return ((Godot.Collections.Array)Whole(parsed.Result)).ToArray();
        }

        private static object Whole(object value)
        {
            switch (value)
            {
                case float f when f == Math.Floor(f): return (int)f;
                case Godot.Collections.Dictionary d:
                    var dict = new Godot.Collections.Dictionary();
                    foreach (var key in d.Keys) dict[key] = Whole(d[key]);
                    return dict;
                case Godot.Collections.Array a:
                    var array = new Godot.Collections.Array();
                    foreach (var item in a) array.Add(Whole(item));
                    return array;
                default: return value;
            }
        }

        /// <summary>The renderer's stand-in: every visible text with its path from the scene.</summary>
        public List<string> Show()
        {
            var lines = new List<string>();
            Walk(Scene, "", lines);
            return lines;
        }

        private static void Walk(Node node, string path, List<string> lines)
        {
            if (node is CanvasItem item && !item.Visible) return;
            string text = node is Label l ? l.Text : node is RichTextLabel r ? r.Text : node is Button b ? b.Text
                : node is LineEdit e ? "[" + e.Text + "]" : null;
            if (!string.IsNullOrEmpty(text)) lines.Add((path == "" ? "." : path) + ": " + text.Replace("\n", " / "));
            foreach (Node child in node.GetChildren())
                Walk(child, path == "" ? child.Name : path + "/" + child.Name, lines);
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            bool regTest = args.Contains("RegTest");
            int frames = -1;
            int at = Array.IndexOf(args, "--frames");
            if (at >= 0 && at + 1 < args.Length) frames = int.Parse(args[at + 1]);

            var host = new GameHost(regTest);
            if (frames >= 0)
            {
                host.Frames(frames);
                Console.WriteLine("ran " + host.Tree.FrameCount + " frames");
                return 0;
            }
            string line;
            while (!host.Quitting && (line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                Console.WriteLine("> " + line.Trim());
                foreach (var output in host.Run(line)) Console.WriteLine(output);
            }
            return 0;
        }
    }
}
