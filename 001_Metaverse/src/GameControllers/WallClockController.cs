using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.FakeUnity.EngineReactor;
using RalraDor.Metaverse.FakeUnity.TMPro;
using System;

public class WallClockController : MonoBehaviour, IMessageConsumer, IEngineReactorBehaviour
{
    private TextMeshPro _tmpText;

    private void Awake()
    {
        // Runs from OnAwakeByReactor. _tmpText stays null until then, so display messages must
        // arrive after this.
        _tmpText = transform.Find("TmpText").GetComponent<TextMeshPro>();
    }

    private void ResetDisplay()
    {
        // Placeholder shown while no countdown runs.
        _tmpText.text = "--:--";
    }

    private void SetDisplayFromSeconds(int seconds)
    {
        var t = TimeSpan.FromSeconds(seconds);
        // The mm and ss parts are the minute and second components, e.g. 125 gives "02:05". Hours
        // are not shown, so 3661 gives "01:01".
        _tmpText.text = t.ToString(@"mm\:ss");
    }

    public void ProcessMessage(InGameMessage message)
    {

        if (message.Route == "@/WallClock/SetDisplay")
        {
            // A non-numeric payload leaves the display unchanged.
            if (Int32.TryParse(message.Message, out var seconds))
                SetDisplayFromSeconds(seconds);
        }
        else if (message.Route == "@/WallClock/Reset")
        {
            ResetDisplay();
        }
    }


    #region IEngineReactorBehaviour methods

    /// <summary>
    /// This property is used to ensure that awake and start are called once only
    /// </summary>
    public bool IsStartedAndAwoken { get; set; }


    /// <summary>
    /// This method is automatically called by Godot after the gameobject has been added to the scene tree
    /// </summary>
    public void OnStartByReactor()
    {
    }

    /// <summary>
    /// This method is automatically called by Godot
    /// </summary>
    public void OnAwakeByReactor()
    {
        Awake();
    }

    /// <summary>
    /// This method is automatically called by Godot every frame (default is 60 times per second)
    /// </summary>
    public void OnUpdateByReactor()
    {
    }

    /// <summary>
    /// Fixed update that is used only for calcultations for game engine physics <br></br>
    /// it is called every 1/60th of second, even if FPS is set to 30
    /// </summary>
    public void OnFixedUpdateByReactor()
    {

    }

    /// <summary>
    /// This method is automatically called by Godot after the gameobject has been deleted
    /// </summary>
    public void OnDestroyByReactor()
    {
    }

    #endregion



}
