using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Godot;
using RalraDor.Network.CommonLibrary;

namespace RalraDor.GodotClient.Host
{
    /// <summary>
    /// The host example: does the Godot engine's part for the Cyrilor editor. It builds the main scene's nodes with the
    /// project's scripts on them, runs the main loop and turns each line read on standard input into a user action:
    /// "&lt;web view node name&gt; &lt;JSON message&gt;" (a message the page posts), "click &lt;ids&gt; &lt;x,y,z&gt; &lt;dx,dy,dz&gt;"
    /// (the viewport's objects_clicked signal) and "quit" or the end of input (the window's close request).
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Node names accepted as the first word of an input line, mapped to their paths under the
        /// editor node. Each key is its path's last segment.
        /// </summary>
        private static readonly Dictionary<string, string> WebViewPaths = new Dictionary<string, string>
        {
            ["FullScreenWebViewHBoxContainer"] = "LiveEditorGuiNode/FullScreenWebViewHBoxContainer",
            ["TopBarHBoxContainer"] = "LiveEditorGuiNode/TopHBoxContainer/PanelContainer/MarginContainer/TopBarHBoxContainer",
            ["PanneauBasVBoxContainer"] = "LiveEditorGuiNode/EditorHBoxContainer/RightPanelWidthHSplitContainer/BottomPanelHeightVSplitContainer/BottomPanelContainer/MarginContainer/PanelContainer/PanneauBasVBoxContainer",
            ["PanneauDroiteHBoxContainer"] = "LiveEditorGuiNode/EditorHBoxContainer/RightPanelWidthHSplitContainer/RightPanelVSplitContainer/ObjectsPanelContainer/MarginContainer/PanelContainer/PanneauDroiteHBoxContainer",
        };

        /// <summary>
        /// Starts the editor, the outdoor or the landing scenery, and runs it until quit; 1 when the editor cannot start.
        /// </summary>
        public static int Main(string[] args)
        {
            // "outdoor <user profile file>" starts the outdoor scenery, "landing <user profile file>" the landing scenery;
            // without an argument the editor starts. The settings' relative paths (the JS engine's library files) are taken
            // from the program's folder.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            SceneTree tree = new SceneTree();
            // Defaults to the editor and user_profile_a.json.
            string start = args.Length > 0 ? args[0] : "editor", userProfileFileName = args.Length > 1 ? args[1] : "user_profile_a.json";
            // Any first argument other than "outdoor" or "landing" starts the editor.
            Node main = start == "outdoor" ? BuildOutdoorScene(userProfileFileName) : start == "landing" ? BuildLandingScene(userProfileFileName) : BuildMainScene();
            tree.Root.AddChild(main);
            // _Ready assigns _engineReactor only after every earlier setup step succeeded, so null
            // means the start failed.
            if (main is CyrilorEditor editor && editor._engineReactor == null)
            {
                Console.Error.WriteLine("The editor could not start: see the logged error (on Arm, the JS engine V8 cannot load).");
                Logger.FlushAndStop();
                return 1;
            }

            // Standard input is read on its own thread, since tree.Run holds the main thread.
            // IsBackground keeps this thread from holding the process open once the loop ends.
            new Thread(() =>
            {
                string line;
                do
                {
                    // The end of input counts as quit.
                    line = Console.ReadLine() ?? "quit";
                    Type(main, line);
                } while (line.Trim() != "quit");
            }) { IsBackground = true }.Start();
            // Blocks until the tree quits.
            tree.Run();
            return 0;
        }

        /// <summary>
        /// The main scene (/root/Node3D and below, to be added to the root) with the scripts on the nodes the scripts look
        /// up, and the two scenes the scripts instantiate whose nodes they use: the physics gizmo and the label.
        /// </summary>
        public static CyrilorEditor BuildMainScene()
        {
            // Registered before the editor is added to the tree at startup, because the scripts
            // instantiate these scenes once they run.
            ResourceLoader.RegisterScene("res://Scenes/PhysicsShapeGizmoNodeScene.tscn", () => new PhysicsShapeGizmoNode());
            // The label scene's root is a Node3D with a Label3D child. GetParent hands back that
            // root.
            ResourceLoader.RegisterScene("res://Resources/Interpreter/EtiquetteInformation.tscn", () => Add(new Node3D(), "Label3D", new Label3D()).GetParent());
            CyrilorEditor editor = ResourceLoader.CreateScriptInstance<CyrilorEditor>();
            // The scripts look nodes up by absolute paths starting at /root/Node3D, so this name
            // must not change.
            editor.Name = "Node3D";

            Node viewport = Add(Add(editor, "SubViewportContainer", new SubViewportContainer()), "SubViewport", new SubViewport());
            Add(Add(viewport, "CameraPole", new Node3D()), "Camera3D", new Camera3D());
            Node scenery = Add(Add(viewport, "MasterSceneryNode", new Node3D()), "InterpreterSceneryView", new Node3D());
            // These names must match the paths CyrilorEditor._Ready looks up.
            foreach (string container in new[] { "DynamicObjectsContainer", "_remotePlayersContainer", "_simulatedPlayersContainer" })
                Add(scenery, container, new Node3D());
            Add(Add(scenery, "JSEngineScreen", new Node3D()), "JSEngineScreenCollider", new Node3D());

            Node gui = Add(editor, "LiveEditorGuiNode", ResourceLoader.CreateScriptInstance<LiveEditorUI>());
            Node split = Add(Add(gui, "EditorHBoxContainer", new HBoxContainer()), "RightPanelWidthHSplitContainer", new HSplitContainer());
            Node bottom = Add(Add(split, "BottomPanelHeightVSplitContainer", new VSplitContainer()), "BottomPanelContainer", new PanelContainer());
            Add(Panel(bottom), "PanneauBasVBoxContainer", ResourceLoader.CreateScriptInstance<PanneauBasWebView>());
            Node objects = Add(Add(split, "RightPanelVSplitContainer", new VSplitContainer()), "ObjectsPanelContainer", new PanelContainer());
            Add(Panel(objects), "PanneauDroiteHBoxContainer", ResourceLoader.CreateScriptInstance<PanneauDroiteWebView>());
            Add(gui, "FullScreenWebViewHBoxContainer", ResourceLoader.CreateScriptInstance<FullScreenWebView>()).Visible = false;
            Node top = Add(Add(Add(gui, "TopHBoxContainer", new HBoxContainer()), "PanelContainer", new PanelContainer()), "MarginContainer", new MarginContainer());
            Add(top, "TopBarHBoxContainer", ResourceLoader.CreateScriptInstance<TopBarWebView>());
            return editor;
        }

        /// <summary>
        /// The outdoor scenery's start (to be added to the root) on a user profile file beside the executable.
        /// </summary>
        public static OutdoorSceneryStart BuildOutdoorScene(string userProfileFileName)
        {
            OutdoorSceneryStart outdoor = ResourceLoader.CreateScriptInstance<OutdoorSceneryStart>();
            outdoor.UserProfileFileName = userProfileFileName;
            return outdoor;
        }

        /// <summary>
        /// The landing scenery's start (to be added to the root) on a user profile file beside the executable.
        /// </summary>
        public static LandingSceneryStart BuildLandingScene(string userProfileFileName)
        {
            LandingSceneryStart landing = ResourceLoader.CreateScriptInstance<LandingSceneryStart>();
            landing.UserProfileFileName = userProfileFileName;
            return landing;
        }

        /// <summary>
        /// Hands a line the user typed to the main loop: the action runs at its next frame (the node tree is not thread-safe).
        /// </summary>
        public static void Type(Node editor, string line)
        {
            string[] words = line.Trim().Split(' ');
            // The close request goes out first, so the editor stops its reactor and flushes the
            // log before the tree quits.
            if (words[0] == "quit")
            {
                Callable.From(() =>
                {
                    editor.GetTree().Root.PropagateNotification((int)Node.NotificationWmCloseRequest);
                    editor.GetTree().Quit();
                }).CallDeferred();
            }
            else if (words[0] == "click" && words.Length >= 4 && ParseVector(words[words.Length - 2]) is Vector3 rayFrom && ParseVector(words[words.Length - 1]) is Vector3 rayDirection)
            {
                string ids = string.Join(" ", words, 1, words.Length - 3);
                // Deferred so that the node tree is only touched on the main loop's thread.
                Callable.From(() => editor.GetNode("SubViewportContainer").EmitSignal("objects_clicked", ids, rayFrom, rayDirection)).CallDeferred();
            }
            else if (WebViewPaths.TryGetValue(words[0], out string path))
            {
                // Everything after the node name, leading space included, is the JSON message.
                string json = line.Trim().Substring(words[0].Length);
                Callable.From(() => editor.GetNode<WebViewOverlayContainer>(path).ReceiveMessageFromJSSide(json)).CallDeferred();
            }
            else if (words[0] != string.Empty)
            {
                Console.Error.WriteLine("Not understood: {0} (a web view's node name and a JSON message, click, or quit)", line);
            }
        }

        /// <summary>
        /// Named before AddChild, so the node's path uses this name and not a generated one.
        /// </summary>
        private static T Add<T>(Node parent, string name, T node) where T : Node
        {
            node.Name = name;
            parent.AddChild(node);
            return node;
        }

        /// <summary>
        /// The MarginContainer/PanelContainer pair that the web-view paths in WebViewPaths go
        /// through.
        /// </summary>
        private static Node Panel(Node container)
        {
            return Add(Add(container, "MarginContainer", new MarginContainer()), "PanelContainer", new PanelContainer());
        }

        /// <summary>
        /// The vector written x,y,z, or null when the text is not three numbers.
        /// </summary>
        private static Vector3? ParseVector(string text)
        {
            // Invariant culture, so "1.5" parses the same in every locale. A decimal comma cannot
            // be used, since the comma separates the components.
            string[] xyz = text.Split(',');
            if (xyz.Length == 3 && float.TryParse(xyz[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) &&
                float.TryParse(xyz[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) && float.TryParse(xyz[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                return new Vector3(x, y, z);
            return null;
        }
    }
}
