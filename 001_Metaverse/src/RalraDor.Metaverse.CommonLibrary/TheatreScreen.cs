/*
 * MonoBehaviour for a theatre screen that exposes MessageReceived for web-screen messages and
 * keeps the GameContext passed to Initialize.
 */
using System;
using Godot;
using RalraDor.Metaverse.FakeUnity;

namespace RalraDor.Metaverse.CommonLibrary
{
    public class TheatreScreen : MonoBehaviour
    {
        
        public EventHandler<WebScreenMessageReceivedEventArgs> MessageReceived;
        
        private GameContext _gameContextInstance;

        
        public void Initialize(GameContext gameContextInstance)
        {
            _gameContextInstance = gameContextInstance;
        }
        public void LoadUrl(string url)
        {
        }
        public void SendMessageToScreen(WebScreenMessage msg)
        {
        }
    }
}
