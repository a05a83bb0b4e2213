/*
 * Builds a Godot-backed game object tree from the XML text of a Cyrilor scene read from a stream.
 * InstanciateFromXMLStream parses the text with ReadScene, copies the scene's parameters, scripts,
 * telepresence room and game panel into the caller's outputs, then hands the first object to
 * BuildObject. BuildObject recurses through the children and adds components from the attributes.
 * It builds templates at once, fetching them through the downloader and keeping them in the cache,
 * and it queues OBJ imports and textures on the shared jobs runner. The cache, downloader and
 * runner are shared by every scene this factory builds, so queued jobs finish only when the runner
 * is run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using RalraDor.Metaverse.CommonLibrary.EditorUtility;
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.FakeUnity.BulletUnity;

namespace RalraDor.Metaverse.CommonLibrary
{
    /// <summary>
    /// Builds game objects from a Cyrilor scene file (XML): one game object per &lt;object&gt;, the scene's scripts,
    /// parameters, game panel HTML and telepresence room. OBJ imports and textures are queued as jobs on the factory's
    /// runner, which downloads them later (InterpreterBuilder.Update pumps it); templates are fetched at once.
    /// Errors in the content go into the caller's error list.
    /// </summary>
    public class PrefabFactoryXML
    {
        /// <summary>
        /// Called with a prefab name and a parent transform; it creates both the prefab objects and
        /// the label prefab.
        /// </summary>
        private Func<string, Transform, GameObject> _instanciateFromPrefab;
        /// <summary>
        /// Handed unchanged to every OBJ load job, which puts the imported rigid bodies in this
        /// world.
        /// </summary>
        private BPhysicsWorld _physicsWorld;
        /// <summary>
        /// Holds templates by id together with the URL they were read from, and textures by
        /// absolute URL.
        /// </summary>
        private PrefabFactoryCache _cache;
        private PrefabFactoryDownloader _downloader;
        /// <summary>
        /// Built from the same downloader and cache; QueueObjImport and QueueTextures fill it.
        /// </summary>
        private PrefabFactoryAsyncJobsRunner _jobsRunner;
        /// <summary>
        /// A single builder is shared by every OBJ import job this factory queues.
        /// </summary>
        private AutoPhysicsBuilder _autoPhysicsBuilder;

        /// <summary>
        /// A factory that instantiates prefabs with the given method, puts the imported rigid bodies in the physics world
        /// and keeps templates and textures in the cache. It starts its downloader's thread.
        /// </summary>
        public PrefabFactoryXML(Func<string, Transform, GameObject> instanciateFromPrefab, BPhysicsWorld physicsWorld, PrefabFactoryCache cache)
        {
            _instanciateFromPrefab = instanciateFromPrefab;
            _physicsWorld = physicsWorld;
            _cache = cache;
            _downloader = new PrefabFactoryDownloader(cache);
            // The runner takes the downloader, so the downloader has to be created first.
            _jobsRunner = new PrefabFactoryAsyncJobsRunner(_downloader, cache);
            _autoPhysicsBuilder = new AutoPhysicsBuilder();
        }

        /// <summary>
        /// The runner of the factory's jobs (the same for every scene).
        /// </summary>
        public PrefabFactoryAsyncJobsRunner GetAsyncJobRunner()
        {
            return _jobsRunner;
        }

        /// <summary>
        /// Stops the downloader's thread.
        /// </summary>
        public void StopDownloaderThread()
        {
            _downloader.Stop();
        }

        /// <summary>
        /// Builds the root object of the scene read from the stream under the parent and returns it (null when the file
        /// cannot be read as a scene). Relative paths are taken from sourceUrl. The scene's scripts are added to scripts,
        /// its parameters to sceneParameters, and every problem met to errors. shareComponentsData is taken for the
        /// callers: no component data is shared in this build.
        /// </summary>
        public GameObject InstanciateFromXMLStream(string sourceUrl, StreamReader sr, Transform parent, List<string> scripts, List<string> errors,
            Dictionary<string, string> sceneParameters, out string gamePanelHTMLContent, out string telepresenceRoomName, bool shareComponentsData = false)
        {
            // Both out values have to be set before the early return, so a scene that fails to
            // read yields empty strings.
            gamePanelHTMLContent = string.Empty;
            telepresenceRoomName = string.Empty;
            // ReadScene adds an error and returns null both on malformed XML and on a root with no
            // object.
            XElement scene = ReadScene(sr.ReadToEnd(), sourceUrl, errors);
            if (scene == null)
                return null;

            // Entries go into the caller's dictionary, so a name seen later overwrites an earlier
            // or existing value.
            foreach (XElement parameter in scene.Elements("parameters").Elements("parameter"))
                sceneParameters[(string)parameter.Attribute("name")] = (string)parameter.Attribute("value");
            // Only script elements directly under the root are taken, in document order.
            foreach (XElement script in scene.Elements("script"))
                scripts.Add(script.Value);
            // A missing element or attribute gives an empty string instead of null.
            telepresenceRoomName = (string)scene.Element("telepresence_room")?.Attribute("name") ?? string.Empty;
            gamePanelHTMLContent = scene.Element("game_panel")?.Value ?? string.Empty;

            // Only the root's first object is built; the scene's template declarations are passed
            // down so that nested objects can resolve template ids.
            return BuildObject(scene.Element("object"), parent, sourceUrl, GetTemplatesDeclarations(scene), errors, true);
        }

        /// <summary>
        /// Gives an imported object's rigid body the factory's defaults: the bridge's own (friction, damping) are kept,
        /// so nothing is changed.
        /// </summary>
        public static void SetRigidBodyDefault(BRigidBody rigidBody)
        {
        }

        /// <summary>
        /// Gets the texture of a PNG file: true, with the texture, when the cache has it; otherwise false, and the file
        /// is downloaded and the callback gets the texture (null when it cannot be read), which is then cached.
        /// </summary>
        public static bool GetTextureTryAsync(PrefabFactoryCache cache, PrefabFactoryDownloader downloader, string absoluteUrl, out Texture2D texture, Action<Texture2D> callback)
        {
            // On a cache hit the result comes back at once and the callback is not called.
            if (cache.TryGetTransientTexture2D(absoluteUrl, out texture))
                return true;

            downloader.AsyncLoadResourceBytesFromURL(absoluteUrl, (byte[] bytes) =>
            {
                Texture2D loadedTexture = new Texture2D(2, 2);
                // The texture is cached only when the bytes are present and decode; otherwise the
                // callback gets null and nothing is cached.
                if (bytes != null && loadedTexture.LoadImage(bytes))
                    cache.AddTransientTexture2D(absoluteUrl, loadedTexture);
                else
                    loadedTexture = null;
                callback(loadedTexture);
            });
            // False means the texture will come later through the callback and the out value is
            // not to be used.
            return false;
        }

        private static XElement ReadScene(string xmlText, string sourceUrl, List<string> errors)
        {
            try
            {
                // Parse throws an XmlException on malformed text, which the catch below turns into
                // an error entry.
                XElement scene = XDocument.Parse(xmlText).Root;
                if (scene.Element("object") != null)
                    return scene;
                errors.Add(string.Format("The scene {0} has no object", sourceUrl));
            }
            catch (XmlException e)
            {
                errors.Add(string.Format("The scene {0} is not well-formed XML: {1}", sourceUrl, e.Message));
            }
            return null;
        }

        private static Dictionary<string, string> GetTemplatesDeclarations(XElement scene)
        {
            Dictionary<string, string> declarations = new Dictionary<string, string>();
            // As in the editor's XML file, a duplicated id keeps the src declared last.
            foreach (XElement template in scene.Elements("templates").Elements("template"))
                declarations[(string)template.Attribute("id")] = (string)template.Attribute("src");
            return declarations;
        }

        private GameObject BuildObject(XElement element, Transform parent, string sourceUrl, Dictionary<string, string> templates, List<string> errors, bool isSceneRoot)
        {
            // A missing name becomes an empty string, which is then used as the object's name, its
            // node's name and its cyrilor_id meta.
            string name = (string)element.Attribute("name") ?? string.Empty;
            string prefab = (string)element.Attribute("prefab");
            GameObject go;
            // For a prefab, the instancing function does the parenting; otherwise a bare
            // Node3D-backed object is created and parented here.
            if (!string.IsNullOrEmpty(prefab))
            {
                go = _instanciateFromPrefab(prefab, parent);
            }
            else
            {
                go = new GameObject();
                go.BuildFromGodotNode3D(go, new Godot.Node3D());
                go.transform.parent = parent;
            }
            go.name = name;
            go.Node3D.Name = name;
            go.Node3D.SetMeta("cyrilor_id", name);

            EditorGameObjectInfo info = go.AddComponent<EditorGameObjectInfo>();
            info.PrefabName = prefab;
            info.ImportSource = (string)element.Attribute("import_source");
            info.FromTemplate = (string)element.Attribute("from_template");

            // A malformed vector falls back to its default and logs an error; for example, scale
            // "2;2" leaves the scale at 1;1;1.
            Vector3 position = ReadVector(element, "position", Vector3.zero, name, errors);
            Vector3 rotation = ReadVector(element, "rotation", Vector3.zero, name, errors);
            Vector3 scale = ReadVector(element, "scale", new Vector3(1f, 1f, 1f), name, errors);
            go.transform.localPosition = position;
            // The rotation is read as Euler angles; the raw vector and its quaternion are both
            // passed on to the OBJ job.
            go.transform.localRotation = Quaternion.Euler(rotation);
            go.transform.localScale = scale;

            // Only the exact text "false" hides the object, both now and through the HideOnLoad
            // flag.
            if ((string)element.Attribute("visible") == "false")
            {
                go.AddComponent<PostLoadObjectSettings>().HideOnLoad = true;
                go.Node3D.Hide();
            }
            // Each of these attributes adds its component only when it is present and not empty.
            if (!string.IsNullOrEmpty((string)element.Attribute("page_url")))
                go.AddComponent<TheatreScreen>().LoadUrl((string)element.Attribute("page_url"));
            if (!string.IsNullOrEmpty((string)element.Attribute("on_pointer_click")))
                go.AddComponent<PointerInteractableObjectData>().OnClickScript = (string)element.Attribute("on_pointer_click");
            if (!string.IsNullOrEmpty((string)element.Attribute("label_text")))
                AddLabel(element, go, name, errors);

            // The order sets the content under go: template objects are built first, then the
            // import and textures are queued, then the explicit children are built.
            if (!string.IsNullOrEmpty(info.FromTemplate))
                BuildTemplate(info.FromTemplate, go, sourceUrl, templates, errors);
            // The import gets the object's own local position, rotation and scale and its parent.
            if (!string.IsNullOrEmpty(info.ImportSource))
                QueueObjImport(element, go, parent, sourceUrl, position, rotation, scale, errors, isSceneRoot);
            QueueTextures(element, go, sourceUrl);

            // Everything below the root is built with isSceneRoot false.
            foreach (XElement child in element.Elements("children").Elements("object"))
                BuildObject(child, go.transform, sourceUrl, templates, errors, false);
            return go;
        }

        private void AddLabel(XElement element, GameObject go, string name, List<string> errors)
        {
            EtiquetteInformationScript label = _instanciateFromPrefab("Interpreter/EtiquetteInformation", go.transform).AddComponent<EtiquetteInformationScript>();
            // The label text is stored URI-escaped; for example, "Hello%20World" becomes "Hello
            // World".
            label.Text = Uri.UnescapeDataString((string)element.Attribute("label_text"));
            // The label is visible unless the attribute is exactly "false".
            label.Visible = (string)element.Attribute("label_visible") != "false";
            if (element.Attribute("label_text_size") != null)
                label.TailleText = (string)element.Attribute("label_text_size");
            string elevation = (string)element.Attribute("label_elevation");
            if (!string.IsNullOrEmpty(elevation))
            {
                // Invariant culture makes "1.5" parse whatever the locale; text that does not
                // parse leaves Hauteur unchanged and logs an error.
                if (float.TryParse(elevation, NumberStyles.Float, CultureInfo.InvariantCulture, out float hauteur))
                    label.Hauteur = hauteur;
                else
                    errors.Add(string.Format("Object '{0}': label_elevation '{1}' is not a number", name, elevation));
            }
        }

        private void BuildTemplate(string templateId, GameObject go, string sourceUrl, Dictionary<string, string> templates, List<string> errors)
        {
            // a template cached under the same id but from another file than the one declared here is read again
            if (!_cache.TryGetTransientTemplate(templateId, out string templateText, out string templateUrl)
                || (templates.TryGetValue(templateId, out string declaredSrc) && PathBuilder.GetAbsoluteUrl(declaredSrc, sourceUrl) != templateUrl))
            {
                // Reached on a cache miss or on a URL mismatch; an id that is not declared is an
                // error only on a cache miss, since a cached template is otherwise used as is.
                if (!templates.TryGetValue(templateId, out string src))
                {
                    errors.Add(string.Format("Object '{0}': the template '{1}' is not declared", go.name, templateId));
                    return;
                }
                // The src is resolved against the file that declares it, which for a nested
                // template is that template's own URL.
                templateUrl = PathBuilder.GetAbsoluteUrl(src, sourceUrl);
                try
                {
                    // The download is synchronous, so the build waits for it; the error message
                    // prefers the inner exception's text.
                    templateText = _downloader.SyncLoadResourceFromURL(templateUrl);
                }
                catch (Exception e)
                {
                    errors.Add(string.Format("Object '{0}': the template {1} cannot be read: {2}", go.name, templateUrl, e.InnerException?.Message ?? e.Message));
                    return;
                }
                // Storing the URL with the id is what lets the check above spot the same id
                // declared by another file.
                _cache.AddTransientTemplate(templateId, templateText, templateUrl);
            }

            // The template file is read like a scene, but only its first object is built; its
            // parameters, scripts and panel are ignored, and its own templates resolve against
            // templateUrl.
            XElement template = ReadScene(templateText, templateUrl, errors);
            if (template != null)
                BuildObject(template.Element("object"), go.transform, templateUrl, GetTemplatesDeclarations(template), errors, false);
        }

        private void QueueObjImport(XElement element, GameObject go, Transform parent, string sourceUrl, Vector3 position, Vector3 rotation, Vector3 scale, List<string> errors, bool isSceneRoot)
        {
            string importSource = (string)element.Attribute("import_source");
            // Only file URLs are checked for existence; a missing file is logged, but the job is
            // still queued.
            if (Uri.TryCreate(PathBuilder.GetAbsoluteUrl(importSource, sourceUrl), UriKind.Absolute, out Uri uri) && uri.IsFile && !File.Exists(uri.LocalPath))
                errors.Add(string.Format("Object '{0}': the OBJ file {1} is missing", go.name, uri.LocalPath));

            // The attribute strings are passed unparsed, and only the presence of texture_color is
            // passed, as a flag.
            _jobsRunner.AddObjLoadJob(new PrefabFactoryAsyncJobLoadObj(_autoPhysicsBuilder, importSource, sourceUrl,
                (string)element.Attribute("albedo_color"), element.Attribute("texture_color") != null, (string)element.Attribute("opacity"),
                (string)element.Attribute("affected_by_light") != "false", go.name, go, parent.gameObject, position, scale, rotation,
                Quaternion.Euler(rotation), (string)element.Attribute("rigidbody_type"), (string)element.Attribute("rigidbody_mass"),
                (string)element.Attribute("collision_trigger"), _physicsWorld, isSceneRoot));
        }

        private void QueueTextures(XElement element, GameObject go, string sourceUrl)
        {
            // The same three format-availability strings go to every texture job of this object.
            string astc = (string)element.Attribute("texture_astc_available");
            string dxt1 = (string)element.Attribute("texture_dxt1_available");
            string etc2 = (string)element.Attribute("texture_etc2_available");
            // The trailing flags differ by job: false,false for colour, true,false for normal and
            // false,true for 360.
            if (element.Attribute("texture_color") != null)
                _jobsRunner.AddTextureColorLoadJob(new PrefabFactoryAsyncJobLoadTexture((string)element.Attribute("texture_color"), sourceUrl, go, astc, dxt1, etc2, false, false));
            if (element.Attribute("texture_normal") != null)
                _jobsRunner.AddTextureNormalLoadJob(new PrefabFactoryAsyncJobLoadTexture((string)element.Attribute("texture_normal"), sourceUrl, go, astc, dxt1, etc2, true, false));
            if (element.Attribute("texture_360") != null)
                _jobsRunner.AddTexture360LoadJob(new PrefabFactoryAsyncJobLoadTexture((string)element.Attribute("texture_360"), sourceUrl, go, astc, dxt1, etc2, false, true));
        }

        private static Vector3 ReadVector(XElement element, string attributeName, Vector3 defaultValue, string name, List<string> errors)
        {
            string value = (string)element.Attribute(attributeName);
            if (string.IsNullOrEmpty(value))
                return defaultValue;

            // "1;2;3" gives (1,2,3); "1,2,3" or "1;2" fails at i = 0 because the split does not
            // give three parts, so the default is returned with an error.
            string[] parts = value.Split(';');
            float[] coordinates = new float[3];
            for (int i = 0; i < 3; i++)
            {
                if (parts.Length != 3 || !float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out coordinates[i]))
                {
                    errors.Add(string.Format("Object '{0}': {1} '{2}' is not x;y;z", name, attributeName, value));
                    return defaultValue;
                }
            }
            return new Vector3(coordinates[0], coordinates[1], coordinates[2]);
        }
    }
}
