using System;
using System.Collections.Generic;
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.FakeUnity.BulletUnity;
using RalraDor.Metaverse.FakeUnity.EngineReactor;
using System.Linq;
using NumericsVector3 = System.Numerics.Vector3;

namespace RalraDor.Metaverse.CommonLibrary
{
    /// <summary>
    /// Builds Bullet boxes and wireframe gizmos from an imported model's children named rb-box,
    /// grab-handle or grab-palm. Their meshes are hidden and the box placement is worked out from
    /// the mesh vertices.
    /// </summary>
    public class AutoPhysicsBuilder
    {
        private Godot.PackedScene _shapeViewerTemplate;

        public AutoPhysicsBuilder()
        {
            // The scene's root must be a MeshInstance3D that implements IPhysicsShapeGizmoNode, as
            // the casts in CreatePhysicsGizmo require.
            _shapeViewerTemplate = (Godot.PackedScene)Godot.GD.Load("res://Scenes/PhysicsShapeGizmoNodeScene.tscn");
        }

        public bool GenerateBoxesFromImportedObj(GameObject ownerGo)
        {
            List<DiscoveredBoxInfo> discoveredBoxes = new List<DiscoveredBoxInfo>();
            // Find all nodes in the obj file, that starts with rb-box
            foreach (Transform transform in ownerGo.transform.ChildrenTransforms)
            {
                // Prefix match, so "rb-box" and "rb-box.001" both qualify. Each match gets one
                // gizmo and one physics box.
                if (transform.gameObject.name.StartsWith("rb-box"))
                {
                    // Hide the mesh
                    transform.gameObject.SetActive(false);
                    transform.Node3D.Hide();

                    // Each matching child must have a MeshFilter with a box-shaped mesh.
                    Mesh mesh = transform.GetComponent<MeshFilter>().sharedMesh;
                    DiscoveredBoxInfo boxInfo = GetBoxInfoFromBoxMesh(mesh);
                    boxInfo.MeshName = transform.gameObject.name;
                    discoveredBoxes.Add(boxInfo);
                }
            }

            List<BBoxShape> createdBoxes = new List<BBoxShape>();
            foreach (DiscoveredBoxInfo discoveredBoxInfo in discoveredBoxes)
            {
                CreatePhysicsGizmo(ownerGo, discoveredBoxInfo, false);
                createdBoxes.Add(CreatePhysicsBox(ownerGo, discoveredBoxInfo, false));
            }

            // True only if at least one rb-box child was found.
            return createdBoxes.Count > 0;
        }

        public void GenerateGrabbable(GameObject ownerGo)
        {
            DiscoveredBoxInfo grabHandleBoxInfo = null;
            DiscoveredBoxInfo grabPalmBoxInfo = null;
            // Find all nodes in the obj file, that starts with grab-handle or grab-palm
            foreach (Transform transform in ownerGo.transform.ChildrenTransforms)
            {
                if (transform.gameObject.name.StartsWith("grab-handle") || transform.gameObject.name.StartsWith("grab-palm"))
                {
                    // Hide the mesh
                    transform.gameObject.SetActive(false);
                    transform.Node3D.Hide();

                    Mesh mesh = transform.GetComponent<MeshFilter>().sharedMesh;
                    DiscoveredBoxInfo boxInfo = GetBoxInfoFromBoxMesh(mesh);
                    boxInfo.MeshName = transform.gameObject.name;

                    // Only the first handle and the first palm in child order are kept. Later ones
                    // are still hidden.
                    if (transform.gameObject.name.StartsWith("grab-handle") && grabHandleBoxInfo == null)
                        grabHandleBoxInfo = boxInfo;
                    else if (transform.gameObject.name.StartsWith("grab-palm") && grabPalmBoxInfo == null)
                        grabPalmBoxInfo = boxInfo;
                }
            }

            // Nothing is built unless both a handle and a palm were found.
            if (grabHandleBoxInfo != null)
            {
                if (grabPalmBoxInfo != null)
                {
                    CreateGrabbableComponents(ownerGo, grabHandleBoxInfo, grabPalmBoxInfo);
                }
            }
        }

        private void CreateGrabbableComponents(GameObject ownerGo, DiscoveredBoxInfo grabHandleBoxInfo, DiscoveredBoxInfo grabPalmBoxInfo)
        {
            GameObject grabHandleGizmoGo = CreatePhysicsGizmo(ownerGo, grabHandleBoxInfo, true);
            
            // Important note: The GameObject mustn't have the same name as the mesh,
            // because Godot always reparent it with the original mesh, preventing the 
            // correct detection of the mesh in this auto build routine
            GameObject grabbableGo = CreateGameObject($"Grabbable_{ grabHandleBoxInfo.MeshName }");
            grabbableGo.transform.parent = ownerGo.transform;
            grabbableGo.transform.localPosition = grabHandleBoxInfo.Position;
            ApplyRotation(grabbableGo, grabHandleBoxInfo);

            GameObject grabPalmGizmoGo = CreatePhysicsGizmo(ownerGo, grabPalmBoxInfo, true);
            GameObject palmHintGo = CreateGameObject($"PalmHint_{ grabPalmBoxInfo.MeshName }");
            palmHintGo.transform.parent = ownerGo.transform;
            palmHintGo.transform.localPosition = grabPalmBoxInfo.Position;
            ApplyRotation(palmHintGo, grabPalmBoxInfo);

            // Hacer que el objeto mire a la palma
            Vector3 largerAxis;
            // The strictly longest side of the handle picks the up hint. A 1×3×1 handle uses up.
            // Ties fall back to forward.
            if (grabHandleBoxInfo.Height > grabHandleBoxInfo.Width && grabHandleBoxInfo.Height > grabHandleBoxInfo.Depth)
                largerAxis = grabbableGo.transform.up;
            else if (grabHandleBoxInfo.Width > grabHandleBoxInfo.Height && grabHandleBoxInfo.Width > grabHandleBoxInfo.Depth)
                largerAxis = grabbableGo.transform.right;
            else
                largerAxis = grabbableGo.transform.forward;

            
            Vector3 angleBeforeLookAt = grabbableGo.transform.localRotation.eulerAngles;
            grabbableGo.transform.LookAt(palmHintGo.transform.position, largerAxis);
            Vector3 angleAfterLookAt = grabbableGo.transform.localRotation.eulerAngles;

            // Hacer una extension de la distancia del centro a la palma de la mano
            // Para forzar el lookat a girar 180 difirgiendo en exceso y sea mas guapo
            Vector3 magnitude = (palmHintGo.transform.position - grabbableGo.transform.position);
            // Moves the hint to the mirror image of the palm through the grabbable. Grabbable at
            // (0,0,0) and palm at (0,1,0) gives (0,-1,0).
            Vector3 morePalmHintPosition = palmHintGo.transform.position - magnitude * 2;
            palmHintGo.transform.position = morePalmHintPosition;
            grabbableGo.transform.LookAt(morePalmHintPosition, largerAxis);
            Vector3 angleAfterLookAtMorePalmHit = grabbableGo.transform.localRotation.eulerAngles;
            Vector3 addedAngle = angleAfterLookAtMorePalmHit - angleBeforeLookAt;
        }

        /// <summary>
        /// An empty Node3D wrapper. The name is set on both the GameObject and the node.
        /// </summary>
        private GameObject CreateGameObject(string name)
        {
            Godot.Node3D gizmoNode = new Godot.Node3D();
            GameObject go = new GameObject();
            go.BuildFromGodotNode3D(go, gizmoNode);
            go.name = name;
            gizmoNode.Name = go.name;
            go.name = name;

            // This gameobject won't be added to the Godot Tree from here, because it must be attached to the
            // asset gameobject. If will be included automatically when godot process this new node location
            // relative to owner
            return go;
        }

        private BBoxShape CreatePhysicsBox(GameObject ownerGo, DiscoveredBoxInfo info, bool isGrabbableBox)
        {
            string gameObjectName = $"auto_physics_{ info.MeshName }";
            GameObject go = CreateGameObject(gameObjectName);
            go.transform.parent = ownerGo.transform;
            go.transform.localPosition = info.Position;
            ApplyRotation(go, info);

            // Each side of the box is scaled by the owner's scale along that side, once the box is rotated
            Vector3 ownerScale = ownerGo.transform.lossyScale;
            // Turns the unit side by the box's rotation, scales it by the owner's lossy scale per
            // axis and takes its length. With owner scale (2,3,4), right gives 2 unrotated and 4
            // after 90° about y.
            Func<Vector3, float> scaleAlong = side => { Vector3 s = go.transform.localRotation * side; return Vector3.Distance(Vector3.zero, new Vector3(s.x * ownerScale.x, s.y * ownerScale.y, s.z * ownerScale.z)); };
            BBoxShape bBoxShape = go.gameObject.AddComponent<BBoxShape>();
            // Halved. A width of 2 at owner scale 1 gives 1.
            bBoxShape.LocalScaling = new Vector3(
                (info.Width * scaleAlong(Vector3.right)),
                (info.Height * scaleAlong(Vector3.up)),
                (info.Depth * scaleAlong(new Vector3(0f, 0f, 1f))))
                / 2;
            return bBoxShape;
        }

        private GameObject CreatePhysicsGizmo(GameObject ownerGo, DiscoveredBoxInfo info, bool isGrabbableBox)
        {
            string gameObjectName = $"PhysicsGizmo_{ info.MeshName }";
            // The cast throws if the template root is not a MeshInstance3D.
            Godot.MeshInstance3D gizmoNode = (Godot.MeshInstance3D)_shapeViewerTemplate.Instantiate();
            GameObject go = new GameObject();
            go.BuildFromGodotNode3D(go, gizmoNode);
            go.name = gameObjectName;
            gizmoNode.Name = gameObjectName;

            Godot.Color color = Godot.Colors.Green;
            if (isGrabbableBox)
                color = Godot.Colors.Blue;
            ((IPhysicsShapeGizmoNode)gizmoNode).DrawBox(Godot.Vector3.Zero, info.Width, info.Height, info.Depth, color);

            PhysicsShapeGizmo physicsShapeGizmo = go.AddComponent<PhysicsShapeGizmo>();
            go.transform.parent = ownerGo.transform;
            go.transform.localPosition = info.Position;
            ApplyRotation(go, info);

            return go;
        }

        /// <summary>
        /// Applies the three angles found by GetBoxInfoFromBoxMesh, negated, as turns about local
        /// x, y and x in that order. Changing the order changes the result.
        /// </summary>
        private void ApplyRotation(GameObject go, DiscoveredBoxInfo info)
        {
            go.transform.Rotate(Vector3.right, info.Rotation1Degree * -1, Space.Self);
            go.transform.Rotate(Vector3.up, info.Rotation2Degree * -1, Space.Self);
            go.transform.Rotate(Vector3.right, info.Rotation3Degree * -1, Space.Self);
        }

        /// <summary>
        /// Finds the center, size and rotation of a box mesh. At least eight distinct vertices are
        /// needed, because distance ranks up to 6 are read below.
        /// </summary>
        public DiscoveredBoxInfo GetBoxInfoFromBoxMesh(Mesh mesh)
        {
            DiscoveredBoxInfo result = new DiscoveredBoxInfo();

            // Fix cs to godot invertion lefthanded righthanded
            List<Vector3> vertices = new List<Vector3>();
            foreach (Vector3 vector3 in mesh.vertices)
            {
                // Corners shared by several faces are kept once, so a box mesh ends with its 8
                // corners.
                Vector3 newVertex = new Vector3(vector3.x, vector3.y, vector3.z * -1);

                bool exist = false;
                foreach (Vector3 vv in vertices)
                {
                    if (newVertex == vv)
                    {
                        exist = true;
                        break;
                    }
                }

                if (!exist)
                    vertices.Add(newVertex);
            }

            //  Sacar la máxima distancia = el diametero de la esfera minima que contiene el boundingbox de la malla
            //  Tomar los 2 vertices que en cuelen en la maxdistancia
            List<Tuple<int, int, float>> vertexDistances = new List<Tuple<int, int, float>>();
            List<int> usedVertexIndices = new List<int>();
            float diameter = 0;
            // Pairs each unvisited vertex with its farthest unvisited one. Only the first pair
            // feeds Position. For a box that pair is opposite corners, so (0,0,0) and (2,1,4) give
            // a center of (1,0.5,2).
            for (int i = 0; i < vertices.Count; i++)
            {
                // Continue if I already visited this vertex
                if (usedVertexIndices.Contains(i))
                    continue;

                usedVertexIndices.Add(i);
                Vector3 vertexI = vertices[i];
                float maxDistance = 0;
                int farestVertexJ = -1;
                for (int j = 0; j < vertices.Count; j++)
                {
                    // Continue if I already visited this vertex
                    if (usedVertexIndices.Contains(j))
                        continue;
                    Vector3 vertexJ = vertices[j];
                    float distance = Vector3.Distance(vertexI, vertexJ);
                    if (distance > maxDistance)
                    {
                        maxDistance = distance;
                        farestVertexJ = j;
                    }
                }
                diameter = maxDistance;
                usedVertexIndices.Add(farestVertexJ);
                vertexDistances.Add(new Tuple<int,int,float>(i, farestVertexJ, maxDistance));
            }

            //  Sacar el punto medio del diametro = centro de la caja minima . Esta es la nueva posicion del objeto fisica
            //  Establecer el origen del objeto en el centro de la caja
            result.Position = new Vector3(
                (vertices[vertexDistances[0].Item1].x + vertices[vertexDistances[0].Item2].x) / 2,
                (vertices[vertexDistances[0].Item1].y + vertices[vertexDistances[0].Item2].y) / 2,
                (vertices[vertexDistances[0].Item1].z + vertices[vertexDistances[0].Item2].z) / 2);

            //  Sacar la coordenada más baja de la caja maxima que contiene el boundingbox de la malla
            //  Esa será la nueva coordenada y 0 del objeto fisica
            //  Restar esa coordenada y a todos los vertices pasados
            //  Esta es la nueva posicion 
            float minY = float.MaxValue;
            // The lowest vertex becomes the pivot, and the first one found wins on ties. Position
            // was taken before the shift below, so the shift does not move it.
            int minYIndex = -1;

            for (int i = 0; i < vertices.Count; i++)
            {
                if (vertices[i].y < minY)
                {
                    minY = vertices[i].y;
                    minYIndex = i;
                }
            }

            for (int i = 0; i < vertices.Count; i++)
                vertices[i] = new Vector3(vertices[i].x, vertices[i].y - minY, vertices[i].z);

            //  Elegir el extremo de abajo del eje lateral, es el vertice de referencia
            //  Sacar los angulos de rotacion haciendo busquedad. 
            //  Ademas esta actualizara los vertices rotando los puntos tal y como tendrian que hacerlo en UnityEditor
            //  Hacer esto 3 veces (2 giros son suficentes, pero el 3ro solo fuerza a subsanar errores). 
            //  Al finalizar los giro tendremos finalizada la rotacion y los vertices actualizados
            int referenceVertex = minYIndex;
            Vector3 rotationPivotPoint = vertices[minYIndex];
            List<Tuple<int, float>> distancesFromReferenceVertexToOthers = new List<Tuple<int, float>>();
            for (int i = 0; i < vertices.Count; i++)
            {
                if (i == minYIndex)
                    continue;
                Vector3 vertexI = vertices[i];
                float distance = Vector3.Distance(rotationPivotPoint, vertexI);
                distancesFromReferenceVertexToOthers.Add(new Tuple<int, float>(i, distance));
            }
            // From a corner of a 1×2×3 box, the sorted distances are 3.74, 3.61, 3.16, 3, 2.24, 2,
            // 1. Rank 0 is the space diagonal.
            distancesFromReferenceVertexToOthers = distancesFromReferenceVertexToOthers.OrderByDescending(t => t.Item2).ToList();

            // Descartarmos las 3 longitudes mayores al vertice de referencia, estas corresponden al alto, profundidad, y grosor de al caja,
            // pero como desconocemos cuales son sus valores exactos partimos de que la más larga de ellas es la longitud de la caja
            int farestVertexIndex = distancesFromReferenceVertexToOthers[3].Item1;
            // ... unless that 4th one is the diagonal of a face, the sum of 2 of the shorter ones: then it is the 5th one
            List<Vector3> shorterOnes = distancesFromReferenceVertexToOthers.Skip(4).Select(t => vertices[t.Item1] - rotationPivotPoint).ToList();
            // For a unit cube, rank 3 is a face diagonal of 1.41, equal to the sum of two edges
            // from ranks 4 to 6, so rank 4 is taken instead.
            if (shorterOnes.Any(a => shorterOnes.Any(b => Vector3.Distance(vertices[farestVertexIndex] - rotationPivotPoint, a + b) < 0.001)))
                farestVertexIndex = distancesFromReferenceVertexToOthers[4].Item1;

            // Hay dos casos en los que la tercera longitud más larga no es necesariamente la longitud de la caja.
            // En unity la longitud de las partes centrales de las caras de los cilindros se consideran unidas, y no segmentadas
            // En el primer caso a sacar es la parte central superior del cilindro
            // En el segundo caso hay una cuarta longitud identica a la tercera cuyo vertice corresponde 
            // al centro del segundo circulo superior del cilindro
            if (Math.Abs(distancesFromReferenceVertexToOthers[1].Item2 - distancesFromReferenceVertexToOthers[2].Item2) < 0.001 &&
                Math.Abs(distancesFromReferenceVertexToOthers[4].Item2 - distancesFromReferenceVertexToOthers[5].Item2) < 0.001 &&
                Math.Abs(distancesFromReferenceVertexToOthers[4].Item2 - distancesFromReferenceVertexToOthers[6].Item2) < 0.001)
            {
                farestVertexIndex = distancesFromReferenceVertexToOthers[4].Item1;
            }

            // The candidates are the chosen edge end and ranks 5 and 6. The one with the smallest
            // height, |y|, is laid on the floor first.
            List<int> combinations = new List<int>();
            combinations.Add(farestVertexIndex);
            combinations.Add(distancesFromReferenceVertexToOthers[5].Item1);
            combinations.Add(distancesFromReferenceVertexToOthers[6].Item1);
            float leastProjectionDistance = float.MaxValue;
            int pairWithLeastDistance = -1;
            foreach (int combination in combinations)
            {
                float projectionDistance = Vector3.Distance(vertices[combination], new Vector3(vertices[combination].x, 0.0f, vertices[combination].z));
                if (projectionDistance < leastProjectionDistance)
                {
                    pairWithLeastDistance = combination;
                    leastProjectionDistance = projectionDistance;
                }
            }
            
             // Turns about x until that vertex reaches y = 0, laying its edge flat, since the
             // pivot is at y = 0.
             result.Rotation3Degree = GetRotationAngleByBruteForce(
                vertices[pairWithLeastDistance], 
                rotationPivotPoint, 
                'y', 
                new Vector3(1.0f, 0.0f, 0.0f), 
                0);
            // Now we can rotate the vertices back
            for (int i = 0; i < vertices.Count; i++)
                vertices[i] = RotatePointAroundPivot(vertices[i], rotationPivotPoint, new Vector3(result.Rotation3Degree, 0.0f, 0.0f));
            // Turns about y until the vertex's z equals the pivot's, so that edge runs along x.
            result.Rotation2Degree = GetRotationAngleByBruteForce(
                vertices[pairWithLeastDistance], 
                rotationPivotPoint, 
                'z', 
                new Vector3(0.0f, 1.0f, 0.0f), 
                rotationPivotPoint.z);
            // Now we can rotate the vertices back
            for (int i = 0; i < vertices.Count; i++)
                vertices[i] = RotatePointAroundPivot(vertices[i], rotationPivotPoint, new Vector3(0.0f, result.Rotation2Degree, 0.0f));
            
            float leastOtherProjectionDistance = float.MaxValue;
            int referenceVertex2 = -1;
            combinations = new List<int>();
            combinations.Add(farestVertexIndex);
            combinations.Add(distancesFromReferenceVertexToOthers[5].Item1);
            combinations.Add(distancesFromReferenceVertexToOthers[6].Item1);
            foreach (int combination in combinations)
            {
                // The edge already aligned is skipped. A turn about x leaves it in place while the
                // second edge is laid flat.
                if (combination == pairWithLeastDistance)
                    continue;

                float projectionDistance = Vector3.Distance(vertices[combination], new Vector3(vertices[combination].x, 0.0f, vertices[combination].z));
                if (projectionDistance < leastOtherProjectionDistance)
                {
                    referenceVertex2 = combination;
                    leastOtherProjectionDistance = projectionDistance;
                }
            }

            result.Rotation1Degree = GetRotationAngleByBruteForce(
                vertices[referenceVertex2],
                rotationPivotPoint,
                'y',
                new Vector3(1.0f, 0.0f, 0.0f),
                0);

            // Now we can rotate the vertices back
            for (int i = 0; i < vertices.Count; i++)
                vertices[i] = RotatePointAroundPivot(vertices[i], rotationPivotPoint, new Vector3(result.Rotation1Degree, 0.0f, 0.0f));

            // After the turns the edges run along the axes. A size is read from a vertex that
            // shares the pivot's other two coordinates within 0.001. A size with no such vertex
            // stays 0.
            float width = 0;
            float height = 0;
            float depth = 0;

            for (int i = 0; i < vertices.Count; i++)
            {
                if (minYIndex == i)
                    continue;

                if (Math.Abs(vertices[minYIndex].x - vertices[i].x) < 0.001 && 
                    Math.Abs(vertices[minYIndex].y - vertices[i].y) < 0.001)
                    depth = vertices[minYIndex].z - vertices[i].z;
                if (Math.Abs(vertices[minYIndex].y - vertices[i].y) < 0.001 && 
                    Math.Abs(vertices[minYIndex].z - vertices[i].z) < 0.001)
                    width = vertices[minYIndex].x - vertices[i].x;
                if (Math.Abs(vertices[minYIndex].z - vertices[i].z) < 0.001 &&
                    Math.Abs(vertices[minYIndex].x - vertices[i].x) < 0.001)
                    height = vertices[minYIndex].y - vertices[i].y;
            }

            result.Width = Math.Abs(width);
            result.Height = Math.Abs(height);
            result.Depth = Math.Abs(depth);

            return result;
        }

        /// <summary>
        /// The passes step by 45, 10, 1, 0.1 and 0.01 degrees. Each pass searches only around the
        /// previous best, so the result resolves to 0.01°.
        /// </summary>
        private float GetRotationAngleByBruteForce(Vector3 orig, Vector3 pivot, char axisLetter, Vector3 axis, float goal)
        {
            // First we will use huge steps in the search, then we will reduce the steps sizeby a factor of 10 in each run,
            // and restrict near the previous solution to gain speed and accuracy
            // This function makes a 5 runs. It's an ordinal number that allow the tunning of the search efficience
            float finalAngle = GetRotationAngleByBruteForceWithHints(orig, pivot, axisLetter, axis, goal, -180, 180, 45);
            finalAngle = GetRotationAngleByBruteForceWithHints(orig, pivot, axisLetter, axis, goal, finalAngle - 45, finalAngle + 45, 10);
            finalAngle = GetRotationAngleByBruteForceWithHints(orig, pivot, axisLetter, axis, goal, finalAngle - 10, finalAngle + 10, 1);
            finalAngle = GetRotationAngleByBruteForceWithHints(orig, pivot, axisLetter, axis, goal, finalAngle - 1, finalAngle + 1, 0.1f);
            finalAngle = GetRotationAngleByBruteForceWithHints(orig, pivot, axisLetter, axis, goal, finalAngle - 0.1f, finalAngle + 0.1f, 0.01f);
            return finalAngle;
        }

        private float GetRotationAngleByBruteForceWithHints(Vector3 orig, Vector3 pivot, char axisLetter, Vector3 axis, float goal, 
            float testMin, float testMax, float testStep)
        {
            float leastDistance = float.MaxValue;
            float resultAngle = 0;
            // testMax itself is not tested. On ties the first angle found is kept.
            for (float v = testMin; v < testMax; v += testStep)
            {
                Vector3 vertexRotation = RotatePointAroundPivot(orig, pivot, axis * v);
                float coordinateRotation;
                if (axisLetter == 'y')
                    coordinateRotation = vertexRotation.y;
                else if (axisLetter == 'z')
                    coordinateRotation = vertexRotation.z;
                else
                    coordinateRotation = vertexRotation.x;

                if (Math.Abs(coordinateRotation - goal) < leastDistance)
                {
                    leastDistance = Math.Abs(coordinateRotation - goal);
                    resultAngle = v;
                }
            }
            // An exact ±180 result is returned as 0.
            if (resultAngle == -180 || resultAngle == 180)
                resultAngle = 0;
            return resultAngle;
        }

        private Vector3 RotatePointAroundPivot(Vector3 point, Vector3 pivot, Vector3 angles)
        {
            // Rotates point about pivot by the Euler angles.
            return (Quaternion.Euler(angles) * (point - pivot)) + pivot;
        }

        /// <summary>
        /// Position is the box center in the owner's space with z negated. Width, height and depth
        /// are measured along x, y and z once the three rotation degrees are undone.
        /// </summary>
        public class DiscoveredBoxInfo
        {
            public string MeshName { get; set; }
            public Vector3 Position { get; set; }
            public float Width { get; set; }
            public float Height { get; set; }
            public float Depth { get; set; }
            public Quaternion Rotation1 { get; set; }
            public float Rotation2 { get; set; }
            public float Rotation1Degree { get; set; }
            public float Rotation2Degree { get; set; }
            public float Rotation3Degree { get; set; }
        }
    }
}
