using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Godot;
using Newtonsoft.Json;
using RalraDor.GodotClient.Host;
using RalraDor.Metaverse.CommonLibrary;
using RalraDor.Metaverse.CommonLibrary.EditorUtility;
using RalraDor.Metaverse.FakeUnity.EngineReactor;
using RalraDor.Network.CommonLibrary;
using Xunit;

namespace RalraDor.Tests
{
    /// <summary>
    /// Putting the class in the xUnit "Godot" collection stops its tests from running in parallel
    /// with each other, which matters because Editor swaps the process-wide Console.Out and
    /// Console.Error.
    /// </summary>
    [Collection("Godot")]
    public class CyrilorEditorTests
    {
        /// <summary>
        /// Folder under the test binary's output directory, both served over HTTP and read directly
        /// by the last test.
        /// </summary>
        private static readonly string ExampleFolder = Path.Combine(AppContext.BaseDirectory, "examples", "scenes");
        /// <summary>
        /// Path from the editor node to the loaded scene's root; Object appends object paths to it,
        /// so "Crate" becomes ".../ActiveConstruction/Root/Crate".
        /// </summary>
        private const string Scene = "SubViewportContainer/SubViewport/MasterSceneryNode/InterpreterSceneryView/DynamicObjectsContainer/ActiveConstruction/Root";
        /// <summary>
        /// Names of the four web view containers: each printed line starts with one in brackets,
        /// and Post puts one as the first word of a typed line.
        /// </summary>
        private const string Droite = "PanneauDroiteHBoxContainer", Bas = "PanneauBasVBoxContainer", TopBar = "TopBarHBoxContainer", Chromos = "FullScreenWebViewHBoxContainer";
        /// <summary>
        /// Lazy, so the port is bound once per process by the first Editor, and every later Editor
        /// reuses the same listener.
        /// </summary>
        private static readonly Lazy<HttpListener> Chaos = new Lazy<HttpListener>(ServeExampleScenes);

        /// <summary>
        /// The editor started by the host's code on a fresh scene tree, with what it prints captured; the example scenes
        /// are served where appsettings.ini's ChaosBaseUrl points.
        /// </summary>
        private sealed class Editor : IDisposable
        {
            /// <summary>
            /// Buffer that gathers everything written to the console while an Editor is alive.
            /// </summary>
            private readonly StringWriter _output = new StringWriter();
            /// <summary>
            /// The console writers in place at construction, kept so Dispose can put them back.
            /// </summary>
            private readonly TextWriter _synchronizedOutput, _standardOutput = Console.Out, _standardError = Console.Error;
            public readonly SceneTree Tree = new SceneTree();
            /// <summary>
            /// Field initializers run before the constructor body, so the scene is built before the
            /// console is redirected; only output from adding it to the tree onward is captured.
            /// </summary>
            public readonly CyrilorEditor Node = Program.BuildMainScene();

            public Editor()
            {
                // Touching Value starts the listener before the editor joins the tree, so scene
                // downloads made from then on find the server.
                _ = Chaos.Value;
                // The synchronized wrapper locks on itself for each write, and Output locks the
                // same object, so reading the buffer does not interleave with writes from other
                // threads.
                _synchronizedOutput = TextWriter.Synchronized(_output);
                Console.SetOut(_synchronizedOutput);
                Console.SetError(_synchronizedOutput);
                // Adding the node to the tree is what starts the editor; the next line checks that
                // this created its engine reactor.
                Tree.Root.AddChild(Node);
                Assert.NotNull(Node._engineReactor);
            }

            public string Output
            {
                get { lock (_synchronizedOutput) return _output.ToString(); }
            }

            /// <summary>
            /// An empty path gives the scene root itself.
            /// </summary>
            public Node3D Object(string path) => Node.GetNode<Node3D>(path == "" ? Scene : Scene + "/" + path);

            /// <summary>
            /// Every typed line is followed by one frame of 1/24 s, so per-frame work has a chance
            /// to run before the test's next check.
            /// </summary>
            public void Type(string line)
            {
                Program.Type(Node, line);
                Tree.RunFrame(1.0 / 24);
            }

            /// <summary>
            /// Builds a line such as TopBarHBoxContainer
            /// {"category":"pont_objets","action":"sauve_scene","parameters":[]}, in the shape
            /// ReceiveMessageFromJSSide parses.
            /// </summary>
            public void Post(string view, string category, string action, params string[] parameters) =>
                Type(view + " " + JsonConvert.SerializeObject(new { category, action, parameters }));

            /// <summary>
            /// Runs frames until the output has the text (or five minutes have passed) and gives the output's last line that has it.
            /// </summary>
            public string Until(string text)
            {
                // The five-minute limit keeps a missing message from hanging the test run.
                Stopwatch watch = Stopwatch.StartNew();
                while (!Output.Contains(text) && watch.Elapsed.TotalSeconds < 300)
                {
                    Tree.RunFrame(1.0 / 24);
                    // Short sleep between frames lets other threads make progress.
                    Thread.Sleep(5);
                }
                // On timeout no line matches, so the whole output is returned and the caller's
                // Assert.Contains fails showing everything printed.
                return Output.Split('\n').LastOrDefault(line => line.Contains(text)) ?? Output;
            }

            public void Open()
            {
                // Opens index.xml from the example folder; "1" is the first parameter the editor
                // receives with the request.
                Post(TopBar, "pont_objets", "ouvre_scene", "1", "index.xml");
                // Waits for the root-selection message, whose parameters must print as an empty
                // array; Open therefore returns only once the scene is loaded.
                Assert.Contains("[]", Until("arbre_scene/selectionne_racine"));
            }

            /// <summary>
            /// The path is JSON-encoded once more, so the parameter itself is the quoted string
            /// "\"Root/Crate\"".
            /// </summary>
            public void Select(string path) => Post(Droite, "arbre_scene", "selection_dans_arbre", JsonConvert.SerializeObject(path));

            public float Height(string path)
            {
                // Reads under SceneTree.MainLoopLock so the read is serialized with any other code
                // holding that lock while the simulation runs.
                lock (SceneTree.MainLoopLock)
                    return Object(path).Position.Y;
            }

            public void Dispose()
            {
                // The reactor is stopped before the console is restored, so its last output still
                // lands in the buffer.
                Node._engineReactor.Stop();
                Console.SetOut(_standardOutput);
                Console.SetError(_standardError);
            }
        }

        private static HttpListener ServeExampleScenes()
        {
            HttpListener chaos = new HttpListener();
            chaos.Prefixes.Add("http://127.0.0.1:8095/");
            chaos.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = chaos.GetContext();
                    // Maps the URL path onto the example folder: GET /templates/chair.xml reads
                    // examples/scenes/templates/chair.xml.
                    string file = Path.Combine(ExampleFolder, context.Request.Url.AbsolutePath.TrimStart('/'));
                    // A missing file gets a 404 with an empty body.
                    context.Response.StatusCode = File.Exists(file) ? 200 : 404;
                    if (File.Exists(file))
                        context.Response.OutputStream.Write(File.ReadAllBytes(file));
                    // Closing the response is what sends it; each request is served in turn on
                    // this one thread.
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            // The loop never exits; because the thread is a background thread, it does not keep
            // the process alive after the tests end.
            return chaos;
        }

        /// <summary>
        /// Accepts any value within 0.01 of the expected one, so 3.995 passes for 4.
        /// </summary>
        private static void Near(float expected, float actual) => Assert.Equal(expected, actual, 0.01);

        /// <summary>
        /// JSON text as it is printed inside a message's JSON string parameter.
        /// </summary>
        private static string Esc(string json) => json.Replace("\"", "\\\"");

        /// <summary>
        /// The test passes as long as Program.Type does not throw, even on a bare Node that is not
        /// in any tree.
        /// </summary>
        [Fact]
        public void AClickLineWithoutTwoVectorsOfThreeNumbersIsNotUnderstoodAndTheInputGoesOn()
        {
            // The first line has only two numbers in its origin, the second has a word among them,
            // and the third has a double space that leaves an empty field.
            foreach (string line in new[] { "click Floor[!$!] 2,10 0,-1,0", "click Floor[!$!] 2,ten,1 0,-1,0", "click Floor[!$!] 2,10,1  0,-1,0" })
                Program.Type(new Node(), line);
        }

        [V8Fact]
        public void StartShowsTheLoginPageThenTheLoginLoadsThePanelsAndTheVersionGoesToEveryView()
        {
            using Editor editor = new Editor();
            // Before login only the full-screen view loads a page, served from port 8096 rather
            // than the example server's 8095.
            Assert.Contains("[FullScreenWebViewHBoxContainer] url http://127.0.0.1:8096/login.html", editor.Output);
            Assert.False(editor.Node.GetNode<CanvasItem>("LiveEditorGuiNode/EditorHBoxContainer").Visible);

            // Logging in and asking for the version are the two steps that make the panels load
            // and the version reach all four views.
            editor.Post(Chromos, "utilisateur", "login_confirmed");
            editor.Post(Chromos, "message_system", "retourne_version_chromos");
            Assert.Contains("[PanneauBasVBoxContainer] url http://127.0.0.1:8096/panneau_bas.html", editor.Output);
            Assert.Contains("[PanneauDroiteHBoxContainer] url http://127.0.0.1:8096/panneau_droite.html", editor.Output);
            Assert.Contains("[TopBarHBoxContainer] url http://127.0.0.1:8096/top_bar.html", editor.Output);
            foreach (string view in new[] { Chromos, Bas, Droite, TopBar })
                Assert.Contains("[" + view + "] message_system/version_chromos [\"chromos-1.0.0\"]", editor.Output);
        }

        [V8Fact]
        public void OpeningASceneBuildsItsWorldSendsItsTreeAndRunsItsScripts()
        {
            using Editor editor = new Editor();
            editor.Open();

            // The tree travels as a JSON string inside the printed parameter array, so its quotes
            // appear escaped, which is why each expected fragment goes through Esc.
            string tree = editor.Until("arbre_scene/set_arbre_scene");
            Assert.Contains(Esc("{\"noeud_id\":\"Root\",\"noeud_nom\":\"Root\",\"type\":\"groupe\",\"enfants\":[{\"enfants\":[],\"type\":\"import\",\"noeud_id\":\"Floor\""), tree);
            Assert.Contains(Esc("{\"type\":\"groupe\",\"enfants\":[{\"enfants\":[],\"type\":\"assemblage\",\"noeud_id\":\"Chair\""), tree);
            Assert.NotNull(editor.Object("Furniture/Chair/ChairRoot/Seat/Box"));
            Assert.True(editor.Node.GetNode<CanvasItem>("LiveEditorGuiNode/EditorHBoxContainer").Visible);

            // Runs JavaScript from the console; the expression reads exampleSceneLoaded, expected
            // to be true after the scene's scripts have run.
            editor.Post(Bas, "console_hote", "execute_commande", "'scene script ran: ' + exampleSceneLoaded");
            Assert.Contains("scene script ran: true", editor.Until("scene script ran: "));
        }

        [V8Fact]
        public void SelectingAnObjectInTheTreeSendsItsFormAndPutsTheGizmoOnIt()
        {
            using Editor editor = new Editor();
            editor.Open();
            editor.Select("Root/Crate");

            // Object paths in messages have their slash percent-encoded, so Root/Crate shows as
            // Root%2FCrate.
            string form = editor.Until(Esc("\"chemin_arbo\":\"Root%2FCrate\""));
            Assert.Contains("[PanneauDroiteHBoxContainer] parametres_objet/update_form_parameters [\"" + Esc("{\"chemin_arbo\":\"Root%2FCrate\",\"identifiant\":\"Crate\",\"position_x\":\"0\",\"position_y\":\"3\""), form);
            foreach (string value in new[] { "\"rotation_y\":\"45\"", "\"rigidbody_active\":\"true\",\"rigidbody_mass\":\"1\"", "\"label_text\":\"A%20crate\"" })
                Assert.Contains(Esc(value), form);
            // The gizmo is expected as the object's last child.
            Assert.Equal("3DGizmo", editor.Object("Crate").GetChildren().Last().Name.ToString());
        }

        [V8Fact]
        public void UpdatingTheFormRenamesMovesTurnsScalesAndLabelsTheObjectInTheWorldAndInTheXml()
        {
            using Editor editor = new Editor();
            editor.Open();
            editor.Select("Root/Crate");
            Dictionary<string, string> form = new Dictionary<string, string>
            {
                ["identifiant"] = "Caisse", ["position_x"] = "1", ["position_y"] = "4", ["position_z"] = "2",
                ["rotation_x"] = "0", ["rotation_y"] = "30", ["rotation_z"] = "0", ["scale_x"] = "2", ["scale_y"] = "1", ["scale_z"] = "1",
                ["hidden_at_startup"] = "false", ["rigidbody_active"] = "true", ["rigidbody_mass"] = "0",
                ["web_page_url"] = "http://127.0.0.1:8096/caisse.html", ["label_hidden_at_startup"] = "false",
                ["label_elevation"] = "2", ["label_text_size"] = "large", ["label_text"] = "Une%20caisse", ["on_pointer_click"] = "scene.log(1);"
            };
            // The whole form goes as a single JSON-encoded string parameter.
            editor.Post(Droite, "parametres_objet", "update", JsonConvert.SerializeObject(form));

            Assert.Contains("[PanneauDroiteHBoxContainer] arbre_scene/renomme_item [\"Root%2FCrate\",\"Caisse\",\"Caisse\"]", editor.Output);
            Node3D caisse = editor.Object("Caisse");
            Near(4, caisse.Position.Y);
            // The form's position_z of 2 is expected as -2 on the node's Z axis.
            Near(-2, caisse.Position.Z);
            Near(2, caisse.Scale.X);
            // Only the size of the Y rotation is checked, not its sign.
            Near(30, Math.Abs(caisse.RotationDegrees.Y));
            Assert.Equal("Une caisse", caisse.GetNode<Label3D>("EtiquetteInformation/Label3D").Text);

            // Selecting again under the new name checks that the edited values are read back, not
            // just applied to the node.
            editor.Select("Root/Caisse");
            string next = editor.Until(Esc("\"chemin_arbo\":\"Root%2FCaisse\""));
            foreach (string value in new[] { "\"position_z\":\"2\"", "\"rotation_y\":\"30\"", "\"scale_x\":\"2\"", "\"rigidbody_mass\":\"0\"",
                "\"web_page_url\":\"http://127.0.0.1:8096/caisse.html\"", "\"label_text_size\":\"large\"", "\"label_text\":\"Une%20caisse\"", "\"on_pointer_click\":\"scene.log(1);\"" })
                Assert.Contains(Esc(value), next);
        }

        [V8Fact]
        public void GroupsAreAddedTemplatesImportedUnderTheSelectionAndTheSelectionRemovedWithItsBodyOrCentred()
        {
            using Editor editor = new Editor();
            editor.Open();
            editor.Select("Root");
            editor.Post(Droite, "arbre_scene", "demande-ajout-groupe");
            // Imports the chair template with the identifier "12"; the new object's name starts
            // with "obj_12_".
            editor.Post(TopBar, "pont_objets", "importe_objet", "12", "templates/chair.xml");

            Assert.Contains("[PanneauDroiteHBoxContainer] arbre_scene/ajoute_item [\"Root\",\"Nouveau%20groupe_", editor.Output);
            string import = editor.Until("\"import\"]");
            // Takes 16 characters from "obj_12_": its 7-character prefix and the 9 characters that
            // follow.
            string name = import.Substring(import.IndexOf("obj_12_"), 16);
            Assert.Contains("arbre_scene/set_selection_par_chemin [\"Root%2F" + name + "\"]", editor.Output);
            // The new group is expected at index 3, ahead of the object imported after it.
            Assert.StartsWith("Nouveau groupe_", editor.Object("").GetChildren()[3].Name.ToString());
            Assert.NotNull(editor.Object(name + "/ChairRoot/Seat"));
            editor.Post(TopBar, "pont_objets", "sauve_scene");
            string xml = editor.Until("pont_objets/sauve_fichier");
            // The saved XML declares the template with a "./" prefix on its source path.
            Assert.Contains(Esc("<template id=\"tpl_12\" src=\"./templates/chair.xml\" />"), xml);
            Assert.Contains(Esc("<object name=\"" + name + "\" from_template=\"tpl_12\" />"), xml);

            editor.Select("Root/" + name);
            editor.Post(Droite, "arbre_scene", "demande-centrer-vue-item");
            Assert.Contains("'center_view' in base 'SubViewportContainer'", editor.Output);
            editor.Post(Droite, "arbre_scene", "demande-suppresion-item");
            Assert.Contains("arbre_scene/supprime_item [\"Root%2F" + name + "\"]", editor.Output);
            Assert.DoesNotContain(editor.Object("").GetChildren(), child => child.Name.ToString() == name);

            // a deleted object's body leaves the physics world: the crate falls through where the floor was
            editor.Select("Root/Floor");
            // Deleting the floor and then starting physics lets the crate fall; the loop waits up
            // to 60 s for its height to drop below -1.
            editor.Post(Droite, "arbre_scene", "demande-suppresion-item");
            editor.Post(Bas, "console_hote", "execute_commande", "play");
            Stopwatch watch = Stopwatch.StartNew();
            while (editor.Height("Crate") > -1 && watch.Elapsed.TotalSeconds < 60)
                Thread.Sleep(20);
            Assert.True(editor.Height("Crate") < -1);
        }

        [V8Fact]
        public void SavingSendsTheXmlAndAScreenshotAndTheFullScreenViewOpensAndCloses()
        {
            using Editor editor = new Editor();
            editor.Open();
            editor.Post(TopBar, "pont_objets", "sauve_scene");
            // The XML declaration's quotes show doubly escaped, once by the JSON array and once by
            // the C# literal.
            Assert.Contains("[TopBarHBoxContainer] pont_objets/sauve_fichier [\"1\",\"<?xml version=\\\"1.0\\\" encoding=\\\"utf-8\\\"?>", editor.Output);
            Assert.Contains("[PanneauBasVBoxContainer] pont_objets/sauve_screenshot [\"1\",\"iVBORw0KGgo", editor.Until("sauve_screenshot"));
            // The number posted with the capture request comes back as the first parameter of the
            // screenshot message.
            editor.Post(Bas, "pont_objets", "capture_objet", "7");
            Assert.Contains("[\"7\",\"iVBORw0KGgo", editor.Until("sauve_screenshot [\"7\""));

            editor.Post(TopBar, "pont_objets", "ouvrir_fullscreen_web", "aide.html");
            Assert.Contains("[FullScreenWebViewHBoxContainer] url http://127.0.0.1:8096/aide.html", editor.Output);
            // Opening the help page shows the full-screen view; closing it hides the view and
            // confirms to the bottom panel.
            Assert.True(editor.Node.GetNode<CanvasItem>("LiveEditorGuiNode/" + Chromos).Visible);
            editor.Post(Chromos, "pont_objets", "fermer_fullscreen_web");
            Assert.Contains("[PanneauBasVBoxContainer] pont_objets/fullscreen_web_fermeture_confirmation []", editor.Output);
            Assert.False(editor.Node.GetNode<CanvasItem>("LiveEditorGuiNode/" + Chromos).Visible);
        }

        [V8Fact]
        public void TheConsoleShowsTheScreenFiguresRunsOrPausesPhysicsAndRunsJavaScriptAndGetsTheLogLines()
        {
            using Editor editor = new Editor();
            editor.Open();
            editor.Post(Bas, "pont_hote", "is_ready");
            editor.Post(Bas, "console_hote", "execute_commande", "info");
            // The info command prints the screen figures as one line that starts with a newline.
            Assert.Contains("[PanneauBasVBoxContainer] console_hote/ajoute_ligne [\"\\n", editor.Until("Screen info: Scale=1 ; MaxScale=1 ; DPI=96 ; Size=1920x1080\"]"));

            float start = editor.Height("Crate");
            Thread.Sleep(300);
            // Without play, the crate keeps its height across 300 ms.
            Assert.Equal(start, editor.Height("Crate"));
            editor.Post(Bas, "console_hote", "execute_commande", "play");
            Stopwatch watch = Stopwatch.StartNew();
            // Waits up to 60 s for a drop of half a unit, then stops physics and checks the height
            // stays fixed.
            while (editor.Height("Crate") > start - 0.5f && watch.Elapsed.TotalSeconds < 60)
                Thread.Sleep(20);
            editor.Post(Bas, "console_hote", "execute_commande", "stop");
            float stopped = editor.Height("Crate");
            Assert.True(stopped < start - 0.5f);
            Thread.Sleep(300);
            Assert.Equal(stopped, editor.Height("Crate"));

            editor.Post(Bas, "console_hote", "execute_commande", "'six fois sept = ' + 6 * 7");
            // The JavaScript result is appended to the console as a new line.
            Assert.Contains("ajoute_ligne", editor.Until("six fois sept = 42\"]"));
        }

        [V8Fact]
        public void AViewportClickSelectsTheNearestObjectHitAndDragsResizeTheViewport()
        {
            using Editor editor = new Editor();
            editor.Open();
            // A click line lists object names each followed by "[!$!]", then the ray's origin and
            // direction; from (0.1,10,0) straight down the crate is hit first.
            editor.Type("click Floor[!$!]Crate[!$!] 0.1,10,0 0,-1,0");
            Assert.Contains("[PanneauDroiteHBoxContainer] arbre_scene/set_selection_par_chemin [\"Root%2FCrate\"]", editor.Output);
            // From (3,10,0) the ray misses the crate and only the floor is hit.
            editor.Type("click Floor[!$!]Crate[!$!] 3,10,0 0,-1,0");
            Assert.Contains("arbre_scene/set_selection_par_chemin [\"Root%2FFloor\"]", editor.Output);
            // The chair's seat, scaled along the ray, is nearer than the floor in world space, not in the meshes' spaces.
            editor.Type("click Floor[!$!]Chair[!$!] 2,10,1 0,-1,0");
            Assert.Contains("arbre_scene/set_selection_par_chemin [\"Root%2FFurniture%2FChair\"]", editor.Output);

            SubViewportContainer viewport = editor.Node.GetNode<SubViewportContainer>("SubViewportContainer");
            editor.Node.GetNode("LiveEditorGuiNode/EditorHBoxContainer/RightPanelWidthHSplitContainer").EmitSignal("dragged", 1500);
            editor.Node.GetNode("LiveEditorGuiNode/EditorHBoxContainer/RightPanelWidthHSplitContainer/BottomPanelHeightVSplitContainer").EmitSignal("dragged", 800);
            // Each split position maps to a viewport offset 10 smaller: a drag to 1500 gives
            // OffsetRight 1490, and 800 gives OffsetBottom 790.
            Assert.Equal((1490f, 790f), (viewport.OffsetRight, viewport.OffsetBottom));
        }

        [V8Fact]
        public void QuitStopsTheReactorFlushesTheLoggerAndEndsTheLoop()
        {
            using Editor editor = new Editor();
            editor.Open();
            editor.Post(Bas, "console_hote", "execute_commande", "play");
            float start = editor.Height("Crate");
            Stopwatch watch = Stopwatch.StartNew();
            while (editor.Height("Crate") > start - 0.2f && watch.Elapsed.TotalSeconds < 60)
                Thread.Sleep(20);

            // After quit, the crate's height must stay fixed, showing the simulation has stopped.
            editor.Type("quit");
            float stopped = editor.Height("Crate");
            Thread.Sleep(300);
            Assert.Equal(stopped, editor.Height("Crate"));
            // Reads Logger's private static _instance and polls its IsRunning field for up to 10
            // s.
            object logger = typeof(Logger).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.True(SpinWait.SpinUntil(() => !(bool)logger.GetType().GetField("IsRunning").GetValue(logger), 10000));
            Assert.Contains("Application is closing", editor.Output);
            // Restarts the logger's background thread so later tests still log.
            Logger.EnsureBackgroundThreadIsRunning();
            // Run has to return within 5 s, showing the loop was told to end.
            Assert.True(System.Threading.Tasks.Task.Run(editor.Tree.Run).Wait(5000));
        }

        [Fact]
        public void SceneXmlEditsAreReadBackBySceneBuilding()
        {
            string path = Path.Combine(ExampleFolder, "index.xml");
            CyrilorSceneXmlFile xml = new CyrilorSceneXmlFile(File.ReadAllText(path));
            xml.UpdateXmlAttributeValue("Root/Crate", null, "name", "Caisse");
            // The crate is addressed under its new name right after the rename, so the rename must
            // take effect at once.
            xml.AddOrUpdateAttribute("Root/Caisse", null, "position", "1;2;3");
            xml.AddAttribute("Root/Furniture", null, "scale", "3;3;3");
            xml.DeleteNode("Root/Floor", null);
            xml.AddGameObjectNode("<object name=\"G\" type=\"group\" />", "Root", null);
            // G has to be turned into an element with a children node before Sub can be added
            // under it.
            xml.AddChildrenAndComponentsNodeOrConvertToOpenClosingTags(xml.GetGameObjectNodeInfo("Root/G"));
            xml.AddGameObjectNode("<object name=\"Sub\" />", "Root/G", null);
            xml.AddTemplateDeclaration("tpl_12", "templates/chair.xml");
            xml.AddAttribute("Root/G/Sub", null, "from_template", "tpl_12");

            // Renaming keeps the crate's other attributes, such as label_text.
            Assert.True(xml.HasAttribute("Root/Caisse", null, "label_text"));
            Assert.Equal("1;2;3", xml.GetAttributeValueAsString("Root/Caisse", null, "position"));
            // Template declarations come back in document order: the scene's own tpl_chair, then
            // the one added here.
            Assert.Equal(new[] { "tpl_chair", "tpl_12" }, xml.GetTemplatesDeclarations().Keys);

            RalraDor.Metaverse.FakeUnity.GameObject container = new RalraDor.Metaverse.FakeUnity.GameObject();
            container.BuildFromGodotNode3D(container, new Node3D { Name = "Container" });
            EngineReactorPhysicsWorld physics = container.AddComponent<EngineReactorPhysicsWorld>();
            // A physics world and a prefab factory on a bare container are all that building from
            // XML needs here.
            physics.Initialize(container);
            GameContext context = new GameContext(false);
            context.SetBPhysicsWorldAndInstanciatePrefabFactory(physics.PhysicWorld);
            List<string> errors = new List<string>();
            using StreamReader reader = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(xml.GetXmlSourceText())));
            var root = context.GetPrefabFactoryXml().InstanciateFromXMLStream(path, reader, container.transform, new List<string>(), errors,
                new Dictionary<string, string>(), out _, out _).transform;
            // Stops the factory's download thread once instantiation has returned.
            context.GetPrefabFactoryXml().StopDownloaderThread();

            Assert.Empty(errors);
            // Floor is gone, and G comes last because it was appended after the existing children.
            Assert.Equal(new[] { "Caisse", "Furniture", "G" }, root.ChildrenTransforms.Select(t => t.gameObject.name));
            Near(2, root.Find("Caisse").localPosition.y);
            Near(3, root.Find("Furniture").localScale.x);
            Assert.NotNull(root.Find("G/Sub/ChairRoot/Seat"));
            Assert.Equal("tpl_12", root.Find("G/Sub").GetComponent<EditorGameObjectInfo>().FromTemplate);
        }
    }
}
