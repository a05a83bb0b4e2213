/*
 * Player avatar as a GameObject built around a new, empty Godot Node3D, with Initialize storing
 * the GameContext it works in.
 */
using System.Runtime.CompilerServices;
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.FakeUnity.EngineReactor;
using RalraDor.Network.CommonLibrary;

namespace RalraDor.Metaverse.CommonLibrary
{
    public class PlayerAvatar : GameObject
    {
        
        private GameContext _gameContextInstance;

        
        public PlayerAvatar()
        {
            // The avatar is bound to its own empty Node3D at construction, through the same
            // BuildFromGodotNode3D step GameContext uses for prefab instances.
            Godot.Node3D node = new Godot.Node3D();
            BuildFromGodotNode3D(this, node);
        }
        
        public void MoveAtPositionImmediate(FakeUnity.Vector3 position)
        {
        }

        
        public void Initialize(GameContext gamecontext)
        {
            _gameContextInstance = gamecontext;
        }
        public void Reset()
        {

        }
        public void DisableWalkJoystick()
        {
        }
        public void SetAvatarModeWhiteHands()
        {
        }
    }
}
