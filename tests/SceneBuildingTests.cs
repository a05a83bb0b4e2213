/*
 * Builds scenes from the XML example folder copied next to the test binaries and checks the
 * resulting Godot-backed object tree. Scenery assembles what a build needs: a named container with
 * its own physics world, a prefab factory bound to that world, and an InterpreterBuilder. Its
 * Build pumps Update until the completion callback fires, then returns the built Root. The tests
 * cover the example scene's objects, physics boxes and templates, error reporting, box sizes taken
 * from meshes, the template and texture cache, path conversion and KTX header parsing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BulletSharp;
using Godot;
using RalraDor.Metaverse.CommonLibrary;
using RalraDor.Metaverse.CommonLibrary.EditorUtility;
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.FakeUnity.BulletUnity;
using RalraDor.Metaverse.FakeUnity.EngineReactor;
using Xunit;

namespace RalraDor.Tests
{
    [Collection("Godot")]
    public class SceneBuildingTests
    {
        /// <summary>
        /// Resolved from the test binaries' folder, so the examples must be copied to the build
        /// output.
        /// </summary>
        private static readonly string ExampleFolder = Path.Combine(AppContext.BaseDirectory, "examples", "scenes");

        /// <summary>
        /// A game context whose interpreter builder builds scenes under a container, as InterpreterScenery does.
        /// </summary>
        private sealed class Scenery : IDisposable
        {
            public readonly GameContext Context = new GameContext(false);
            public readonly GameObject Container = new GameObject();
            public readonly InterpreterBuilder Builder;

            public Scenery()
            {
                // Registers a factory for the gizmo scene's path, so loading that path yields a
                // new PhysicsShapeGizmoNode.
                ResourceLoader.RegisterScene("res://Scenes/PhysicsShapeGizmoNodeScene.tscn", () => new PhysicsShapeGizmoNode());
                Container.BuildFromGodotNode3D(Container, new Node3D { Name = "DynamicObjectsContainer" });
                EngineReactorPhysicsWorld physics = Container.AddComponent<EngineReactorPhysicsWorld>();
                physics.Initialize(Container);
                // Uses the world created just above, so the prefab factory and the built bodies
                // share one physics world.
                Context.SetBPhysicsWorldAndInstanciatePrefabFactory(physics.PhysicWorld);
                Builder = new InterpreterBuilder(Context, Container, null, null);
            }

            public RalraDor.Metaverse.FakeUnity.Transform Build(string path, string xml = null)
            {
                // When xml is given it is built instead of the file's text, but path still serves
                // as the reference for relative imports and templates.
                Builder.SetConstructionFileContent(xml ?? File.ReadAllText(path), path);
                bool built = false;
                Builder.Build(() => built = true);
                Stopwatch watch = Stopwatch.StartNew();
                // The loop polls every 5 ms and gives up after 10 s, leaving built false so the
                // assertion below fails with its message.
                while (!built && watch.Elapsed.TotalSeconds < 10)
                {
                    Builder.Update();
                    Thread.Sleep(5);
                }
                Assert.True(built, "the jobs never drained");
                // The built tree is placed under ActiveConstruction in the container.
                return Container.transform.Find("ActiveConstruction/Root");
            }

            /// <summary>
            /// Stops the prefab factory's downloader thread so it does not outlive the test.
            /// </summary>
            public void Dispose() => Context.GetPrefabFactoryXml().StopDownloaderThread();
        }

        private static void Near(float expected, float actual) => Assert.Equal(expected, actual, 0.01);

        /// <summary>
        /// When there is no MaterialOverride, the cast of null yields null and ?. returns null, so
        /// an untextured mesh reads as null.
        /// </summary>
        private static Godot.Texture2D AlbedoTexture(RalraDor.Metaverse.FakeUnity.Transform meshObject) =>
            ((StandardMaterial3D)((MeshInstance3D)meshObject.Node3D).MaterialOverride)?.AlbedoTexture;

        [Fact]
        public void ExampleSceneBuildsItsObjectsAndHandsBackItsScriptsParametersPanelAndRoom()
        {
            using Scenery scenery = new Scenery();
            var root = scenery.Build(Path.Combine(ExampleFolder, "index.xml"));

            Assert.Empty(scenery.Builder.GetErrors());
            Assert.Equal(new[] { "var exampleSceneLoaded = true;" }, scenery.Builder.GetScripts());
            Assert.Equal("white-hands", scenery.Builder.GetSceneParameters()["avatar_mode"]);
            Assert.Equal("true", scenery.Builder.GetSceneParameters()["disable_walk_joystick"]);
            Assert.Equal("<div class='scGamePanelPlugin'>Example scene</div>", scenery.Builder.GetGamePanelHTMLContent());
            Assert.Equal("example-room", scenery.Builder.GetTelepresenceRoomName());

            // The children keep the order they have in the XML.
            Assert.Equal(new[] { "Floor", "Crate", "Furniture" }, root.ChildrenTransforms.Select(t => t.gameObject.name));
            Assert.All(root.ChildrenTransforms, t => Assert.NotNull(t.GetComponent<EditorGameObjectInfo>()));
            var crate = root.Find("Crate");
            Assert.Equal("Crate", crate.Node3D.Name.ToString());
            Assert.Equal("Crate", crate.Node3D.GetMeta("cyrilor_id").ToString());
            Assert.Equal("models/box.obj", crate.GetComponent<EditorGameObjectInfo>().ImportSource);
            Near(3, crate.localPosition.y);
            Near(45, crate.localRotation.eulerAngles.y);

            EtiquetteInformationScript label = crate.gameObject.GetComponentInChildren<EtiquetteInformationScript>();
            Assert.Equal("A crate", label.Text);
            Assert.Equal("small", label.TailleText);
            Near(1, label.Hauteur);

            // the OBJ's visible box is textured, its rb-box is hidden and gives the physics box of the rigid body
            Assert.NotNull(AlbedoTexture(crate.Find("Box")));
            // triangles holds vertex indices: 36 is 12 triangles, two for each of the cube's six
            // faces.
            Assert.Equal(36, crate.Find("Box").GetComponent<MeshFilter>().sharedMesh.triangles.Length);
            Assert.False(crate.Find("rb-box_Box").Node3D.Visible);
            Assert.NotNull(crate.Find("PhysicsGizmo_rb-box_Box").GetComponent<PhysicsShapeGizmo>());
            var crateBox = crate.Find("auto_physics_rb-box_Box");
            // The physics child is named auto_physics_ followed by the hidden mesh's name.
            Near(0.5f, crateBox.localPosition.y);
            Near(0.5f, crateBox.GetComponent<BBoxShape>().LocalScaling.x);
            Near(0.5f, crateBox.GetComponent<BBoxShape>().LocalScaling.y);
            BRigidBody crateBody = crate.GetComponent<BRigidBody>();
            Assert.Equal(CollisionFlags.None, crateBody.collisionFlags);
            Near(1, crateBody.mass);
            Assert.Same(scenery.Context.BPhysicsWorld, crateBody.world);
            var floor = root.Find("Floor");
            Assert.Equal(CollisionFlags.StaticObject, floor.GetComponent<BRigidBody>().collisionFlags);
            Near(5, floor.Find("auto_physics_rb-box_Box").GetComponent<BBoxShape>().LocalScaling.x);

            // the template's objects, under the object that names it, take their paths from the template file
            var chair = root.Find("Furniture/Chair");
            Assert.Equal("tpl_chair", chair.GetComponent<EditorGameObjectInfo>().FromTemplate);
            Near(2, chair.localScale.x);
            Near(-1, chair.localPosition.z);
            Assert.NotNull(chair.Find("ChairRoot/Seat/auto_physics_rb-box_Box"));
            Assert.NotNull(AlbedoTexture(chair.Find("ChairRoot/Seat/Box")));
        }

        [Fact]
        public void AMissingObjFileAndAMalformedValueAreReportedAndTheBuildFinishes()
        {
            // A PNG cut to its first 50 bytes under a unique temp name; the inline XML refers to
            // it by absolute path.
            string torn = Path.Combine(Path.GetTempPath(), "torn-" + Guid.NewGuid().ToString("N") + ".png");
            File.WriteAllBytes(torn, File.ReadAllBytes(Path.Combine(ExampleFolder, "textures", "crate.png")).Take(50).ToArray());
            using Scenery scenery = new Scenery();
            // The XML replaces index.xml's content, and that path still resolves models/box.obj
            // and textures/crate.png.
            var root = scenery.Build(Path.Combine(ExampleFolder, "index.xml"),
                "<scene><object name='Root'><children><object name='Ghost' import_source='missing.obj' />" +
                $"<object name='Torn' import_source='models/box.obj' texture_color='{torn}' />" +
                "<object name='Bent' position='1;two;3' />" +
                "<object name='Odd' import_source='models/box.obj' texture_color='httpx://host/odd.png' />" +
                "<object name='Crate' import_source='models/box.obj' texture_color='textures/crate.png' /></children></object></scene>");
            // Deleted once the build, which has finished by now, has read it.
            File.Delete(torn);

            // Only the missing OBJ and the unparsable position are reported, in that order; the
            // texture failures add no error.
            Assert.Collection(scenery.Builder.GetErrors(), e => Assert.Contains("'Ghost'", e), e => Assert.Contains("'Bent'", e));
            Assert.Empty(root.Find("Ghost").ChildrenTransforms);
            // The bad position leaves x at 0.
            Near(0, root.Find("Bent").localPosition.x);
            // a truncated PNG and a texture URL of an unknown scheme fail alone: the next texture is still downloaded
            Assert.Null(AlbedoTexture(root.Find("Torn/Box")));
            Assert.Null(AlbedoTexture(root.Find("Odd/Box")));
            Assert.NotNull(AlbedoTexture(root.Find("Crate/Box")));
        }

        [Fact]
        public void APhysicsBoxTakesTheSizeOfItsMeshTimesTheScaleOfItsObject()
        {
            // a box 2 wide, 2 high and 1 deep: its longest edges are shorter than the diagonal of its smallest faces
            string obj = Path.Combine(Path.GetTempPath(), "block-" + Guid.NewGuid().ToString("N") + ".obj");
            // Eight vertices and six quad faces in one object named rb-box_Block, so it becomes a
            // physics box.
            File.WriteAllText(obj, "o rb-box_Block\nv 0 0 0\nv 2 0 0\nv 2 0 1\nv 0 0 1\nv 0 2 0\nv 2 2 0\nv 2 2 1\nv 0 2 1\n" +
                "f 1 2 3 4\nf 8 7 6 5\nf 1 5 6 2\nf 2 6 7 3\nf 3 7 8 4\nf 4 8 5 1\n");
            using Scenery scenery = new Scenery();
            var root = scenery.Build(Path.Combine(ExampleFolder, "index.xml"),
                $"<scene><object name='Root'><children><object name='Block' import_source='{obj}' scale='1;3;1' rigidbody_type='static' /></children></object></scene>");
            File.Delete(obj);

            // the box's half size, turned as the box is turned, is half the scaled block's along each axis
            var box = root.Find("Block/auto_physics_rb-box_Block");
            // The shape can be turned relative to the object, so its scaling is rotated by the
            // box's rotation and compared by absolute value: halves of 2, 2 * 3 and 1 give 1, 3
            // and 0.5.
            var halfSize = box.localRotation * box.GetComponent<BBoxShape>().LocalScaling;
            Near(1, Math.Abs(halfSize.x));
            Near(3, Math.Abs(halfSize.y));
            Near(0.5f, Math.Abs(halfSize.z));
        }

        [Fact]
        public void ASecondLoadTakesTheTemplateAndTheTextureFromTheCache()
        {
            // A temp copy of the examples, so files can be deleted without touching the originals.
            string folder = Path.Combine(Path.GetTempPath(), "scene-" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(ExampleFolder, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(folder, Path.GetRelativePath(ExampleFolder, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            using Scenery scenery = new Scenery();
            scenery.Build(Path.Combine(folder, "index.xml"));
            // With the template and texture gone from disk, the second build can only succeed from
            // what the first one cached.
            File.Delete(Path.Combine(folder, "templates", "chair.xml"));
            File.Delete(Path.Combine(folder, "textures", "crate.png"));

            var root = scenery.Build(Path.Combine(folder, "index.xml"));
            Assert.Empty(scenery.Builder.GetErrors());
            Assert.NotNull(root.Find("Furniture/Chair/ChairRoot/Seat"));
            Assert.NotNull(AlbedoTexture(root.Find("Crate/Box")));

            // the same template id declared on another file takes that file
            File.WriteAllText(Path.Combine(folder, "templates", "stool.xml"), "<scene><object name='StoolRoot' /></scene>");
            // other.xml is never read; its path only serves as the reference that resolves
            // templates/stool.xml.
            root = scenery.Build(Path.Combine(folder, "other.xml"), "<scene><templates><template id='tpl_chair' src='templates/stool.xml' /></templates>" +
                "<object name='Root'><children><object name='Seat' from_template='tpl_chair' /></children></object></scene>");
            Assert.NotNull(root.Find("Seat/StoolRoot"));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void PathBuilderTurnsRelativePathsIntoAbsoluteOnesAndBack()
        {
            // Relative parts resolve against the reference file's folder for both URLs and local
            // paths; the reverse gives ./ for a child folder, ../ for a sibling and . for the
            // reference's own folder.
            Assert.Equal("http://h/d/models/a.obj", PathBuilder.GetAbsoluteUrl("models/a.obj", "http://h/d/scene.xml"));
            Assert.Equal("http://h/x.obj", PathBuilder.GetAbsoluteUrl("../x.obj", "http://h/d/scene.xml"));
            Assert.Equal("/home/u/a.obj", PathBuilder.GetAbsoluteUrl("./a.obj", "/home/u/scene.xml"));
            Assert.Equal("./objs/o.xml", PathBuilder.GetRelativeUrlFromAbsoluteWithReference("http://h/d/objs/o.xml", "http://h/d/scene.xml"));
            Assert.Equal("../e/o.xml", PathBuilder.GetRelativeUrlFromAbsoluteWithReference("/home/u/e/o.xml", "/home/u/d/scene.xml"));
            Assert.Equal(".", PathBuilder.GetRelativeUrlFromAbsoluteWithReference("/home/u/d", "/home/u/d/scene.xml"));
        }

        [Fact]
        public void KtxExtractorReadsTheFormatSizeAndMipLevels()
        {
            // KTX 1.0 header: identifier, endianness, type, type size, format, internal and base formats (RGBA),
            // 2x2x0, no array, 1 face, 2 mip levels, no key/value data; then each level's size and bytes
            uint[] header = { 0x58544BAB, 0xBB313120, 0x0A1A0A0D, 0x04030201, 0x1401, 1, 0x1908, 0x8058, 0x1908, 2, 2, 0, 0, 1, 2, 0 };
            // BitConverter writes host byte order, and the endianness word is written the same
            // way, so the extractor sees the file as matching.
            List<byte> file = header.SelectMany(BitConverter.GetBytes).ToList();
            // The first level, 2x2 at four bytes a texel, is 16 bytes; the 1x1 level after it is
            // 4.
            file.AddRange(BitConverter.GetBytes(16u));
            file.AddRange(new byte[16]);
            file.AddRange(BitConverter.GetBytes(4u));
            file.AddRange(new byte[] { 1, 2, 3, 4 });

            var content = KtxTextureExtractor.ExtractFromBytes(file.ToArray());
            Assert.Equal(TextureFormat.ETC2_RGBA8, content.TextureFormat);
            Assert.Equal((2, 2, 2), (content.Width, content.Height, content.MipMapCount));
            // ImagesBytes holds the levels' bytes back to back without their size fields, so
            // skipping the first level's 16 leaves the second level's four.
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, content.ImagesBytes.Skip(16));

            // an ASTC texture: its internal format is the ASTC block's, its base format RGBA
            file.RemoveRange(28, 4);
            file.InsertRange(28, BitConverter.GetBytes(0x93B0u));
            Assert.Equal(TextureFormat.ASTC_4x4, KtxTextureExtractor.ExtractFromBytes(file.ToArray()).TextureFormat);
        }
    }
}
