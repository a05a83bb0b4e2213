/*
 * MonoBehaviour that shows a floating text label through a Label3D child of its Godot node. Each
 * property setter stores its value and calls UpdateSettings, which pushes height, text and font
 * size onto the label. Until Start has run, those calls only store the value. The engine reactor
 * drives the component through OnStartByReactor and OnUpdateByReactor.
 */
using System;
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.FakeUnity.EngineReactor;
using RalraDor.Network.CommonLibrary;
using Godot;

namespace RalraDor.Metaverse.CommonLibrary
{
    public class EtiquetteInformationScript : MonoBehaviour, IEngineReactorBehaviour
    {
        
        /// <summary>
        /// Set only by Start. UpdateSettings returns early while it is false, so property changes
        /// made before Start are all applied at once when Start runs.
        /// </summary>
        bool _initialized = false;

        [SerializeField] private bool _visible = true;
        public bool Visible
        {
            get { return _visible; }
            set
            {
                _visible = value;
                UpdateSettings();
            }
        }

        [SerializeField] private bool _parentVisible = true;
        public bool ParentVisible
        {
            get { return _parentVisible; }
            set
            {
                _parentVisible = value;
                UpdateSettings();
            }
        }

        [SerializeField] private string _text = "Information"; 
        public string Text
        {
            get { return _text; }
            set
            {
                _text = value;
                UpdateSettings();
            }
        }

        [SerializeField]
        private float _hauteur = 1.5f; 
        public float Hauteur
        {
            get { return _hauteur; }
            set
            {
                _hauteur = value;
                UpdateSettings();
            }
        }

        [SerializeField]
        private string _tailleText = "medium"; 
        public string TailleText
        {
            get { return _tailleText; }
            set
            {
                // Accepts small, medium or large in any letter case and stores it lowercased;
                // anything else becomes medium. For example, "LARGE" gives "large" and "huge"
                // gives "medium". A null value throws from ToLower.
                _tailleText = (value.ToLower() == "small" || value.ToLower() == "medium" || value.ToLower() == "large") ? value.ToLower() : "medium";
                UpdateSettings();
            }
        }

        private FakeUnity.Transform _cameraTransform;
        private GameObject _canvasDeRenduGO;

        private void UpdateSettings()
        {
            bool forceVisible = false;
            // With forceVisible set to true, the branch below runs whenever the component is
            // initialized, whatever Visible and ParentVisible hold.
            forceVisible = true;

            if (_initialized == false)
                return;

            if ((_visible && _parentVisible) || forceVisible)
            {
                // Places the label Hauteur units above the parent's origin; the default 1.5 gives
                // (0, 1.5, 0).
                transform.localPosition = new FakeUnity.Vector3(0, _hauteur, 0);
                Label3D lbl = gameObject.Node3D.GetNode<Label3D>("./Label3D");
                lbl.Text = _text;
                // Font sizes are small 10, medium 16 and large 26. The TailleText setter keeps the
                // stored name among these three.
                if (_tailleText == "small")
                    lbl.FontSize = 10;
                else if (_tailleText == "medium")
                    lbl.FontSize = 16;
                else if (_tailleText == "large")
                    lbl.FontSize = 26;
            }
        }


        void Start()
        {
            _initialized = true;
            UpdateSettings();
        }

        void Update()
        {
        }

        
        public bool IsStartedAndAwoken { get; set; }
        public void OnStartByReactor() { Start(); }
        public void OnAwakeByReactor() { }
        public void OnUpdateByReactor() { Update(); }
        public void OnFixedUpdateByReactor() { }
        public void OnDestroyByReactor() {  }
    }
}
