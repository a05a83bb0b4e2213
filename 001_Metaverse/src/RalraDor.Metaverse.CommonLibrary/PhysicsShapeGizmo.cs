/*
 * Component that shows or hides the Node3D of the game object it is attached to, and takes part in
 * the engine reactor's lifecycle callbacks. Only the awake callback does anything: it forwards to
 * OnEnable, which is empty. IsStartedAndAwoken is a plain settable flag with no logic in this
 * class.
 */
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.FakeUnity.BulletUnity;
using RalraDor.Metaverse.FakeUnity.EngineReactor;
using RalraDor.Metaverse.FakeUnity.EntityComponent3D;
using RalraDor.Network.CommonLibrary;

namespace RalraDor.Metaverse.CommonLibrary
{
    public class PhysicsShapeGizmo : RalraDor.Metaverse.FakeUnity.MonoBehaviour, IEngineReactorBehaviour
    {
        public void HideGizmo()
        {
            base.gameObject.Node3D.Hide();
        }

        public void ShowGizmo()
        {
            gameObject.Node3D.Show();
        }

        public void OnEnable()
        {   
        }

        public bool IsStartedAndAwoken { get; set; }

        public void OnStartByReactor()
        {
        }

        public void OnAwakeByReactor()
        {
            OnEnable();
            
        }
        
        public void OnUpdateByReactor()
        {
        }

        public void OnFixedUpdateByReactor()
        {
        }

        public void OnDestroyByReactor()
        {
        }
    }
}
