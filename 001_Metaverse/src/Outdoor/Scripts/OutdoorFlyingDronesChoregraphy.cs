using System;
using System.IO;
using System.Globalization;
using System.Collections.Generic;
using RalraDor.Metaverse.FakeUnity;
using RalraDor.Metaverse.CommonLibrary;
using RalraDor.Network.CommonLibrary;

public class OutdoorFlyingDronesChoregraphy
{   
    
    private GameContext _gameContextInstance;

    // All steps of the animation
    private List<OutdoorFlyingDronesChoregraphyStep> _steps;

    // Choregraphie steps Deserialization
    private OutdoorFlyingDronesChoregraphyStep _currentDeserializingStep;
    private string _currentDeserializingCellName;

    // A handler to all the controlled flying drone to animate
    private Dictionary<string, OutdoorFlyingDroneIA> _flyingDrones;

    private int _runningChoregraphy = -1; // Active choregraphy by default
    private int _currentStepIdx = 0; // Start by step 0

    private float _currentStepDurationMs = -1f; // Current step duration
    private float _currentStepProgressMs = 0f; // Current step progress state machine

    // Things to know about the animation orientation : It was originate from an android UnityAR application.
    // It's animation postions are designed to place the drones on an horizontal plane whichs
    // is locate at the Earth ground level.

    // Bellow, parameters needed to place the animation away from the center located just above the airlock
    // in Unity space
    private Vector3 _animationCenter = new Vector3(-828f, 495.5f, 91.5f);
    private Vector3 _animationBasePosition;
    private float _positionsFactor = 3.5f;

    // A timestamp to ensure packets are processed with inreasing order as we connect
    // with UDP and the messages can come in wrong order.
    private int _stateIterationIdx = 0;

    public OutdoorFlyingDronesChoregraphy(GameContext gameContextInstance)
    {
        // Index 16 on each axis maps to _animationCenter: 16 * 3.5 = 56, so the base is (-884,
        // 495.5, 35.5) and cell "16_16" sits at (-828, 495.5, 91.5).
        _animationBasePosition = new Vector3(_animationCenter.x - 16f * _positionsFactor, _animationCenter.y, _animationCenter.z - 16f * _positionsFactor);

        _gameContextInstance = gameContextInstance;

        InitRandomChoregraphy();
    }

    public void InitRandomChoregraphy()
    {   
        // The upper bound is exclusive, so only choregraphies 0, 1 and 2 are drawn.
        InitChoregraphyByIdx(_gameContextInstance.RandomGenerator.Next(0, 3));
    }

    private void InitChoregraphyByIdx(int idx)
    {   
        _runningChoregraphy = idx;
        _currentStepIdx = -1; // Before step 0: the first update starts it
        // A negative duration makes the first Update's progress check pass at once, which moves
        // from step -1 to step 0 and sends the first goals.
        _currentStepDurationMs = -1f; // Current step duration
        _currentStepProgressMs = 0f; // Current step progress state machine

        _steps = new List<OutdoorFlyingDronesChoregraphyStep>();

        // Init chroregaphy steps from serialized json steps get in Resource manager
        if (_runningChoregraphy == 0)
            InitFromSerializedData(formation_4x4_4circles.jsonData);
        else if (_runningChoregraphy == 1)
            InitFromSerializedData(formation_4x4_one_circle.jsonData);
        else if (_runningChoregraphy == 2)
            InitFromSerializedData(formation_4x4_chenille.jsonData);
        else // Use the default choregraphy
            InitFromSerializedData(formation_4x4_4circles.jsonData);
    }

    public int GetRequiredDronesCount()
    {
        // Step 0 must exist. If the JSON gave no steps, this throws.
        return _steps[0].CellCodeToDroneId.Count;
    }

    public void SetControlledDrones(Dictionary<string, OutdoorFlyingDroneIA> drones)
    {
        // We store the handler on each flying drone to update their states
        _flyingDrones = drones;
    }

    // Send new goal position to each drone
    public void SetNewGoalToDrones()
    {   
        // Update the drones with new goal

        // We have to invert the choregraphy name->droneId to droneId->choregraphy name
        var droneIdToChoregCell = new Dictionary<string, string>();
        // A drone id listed under two cells keeps only the last cell read.
        foreach (var keyChoreg in _steps[_currentStepIdx].CellCodeToDroneId.Keys)
            droneIdToChoregCell[_steps[_currentStepIdx].CellCodeToDroneId[keyChoreg]] = keyChoreg;

        // Select a new position for the animation
        foreach (var droneId in _flyingDrones.Keys)
        {   
            // Every controlled drone must have a cell in the current step, or the lookup throws.
            // Cell codes must be "x_z" with integer parts.
            var cellCodes = droneIdToChoregCell[droneId].Split('_');
            int xIdx = Int32.Parse(cellCodes[0]);
            int zIdx = Int32.Parse(cellCodes[1]);

            // For example, cell "2_5" gives x = -884 + 2 * 3.5 = -877 and z = 35.5 + 5 * 3.5 = 53.
            var newGroundPosition = new Vector3(_animationBasePosition.x + xIdx * _positionsFactor, _animationBasePosition.y, _animationBasePosition.z + zIdx * _positionsFactor);
            // So this method so far only initialized animation related parameters for the next animation
            _flyingDrones[droneId].SetNewAnimationPositionGoal(newGroundPosition, _steps[_currentStepIdx].Duration);
        }
    }

    // The main loop to update the drones state
    public void Update(float deltaTime)
    {   
        // Check if we need to step to next position (and of course rotation set) goals...
        _currentStepProgressMs += deltaTime * 1000;
        if (_currentStepProgressMs >= _currentStepDurationMs)
        {
            if (_currentStepIdx < _steps.Count - 1)
            {   
                _currentStepIdx++;
                // Step Duration is in seconds. The progress fields are in milliseconds.
                _currentStepDurationMs = _steps[_currentStepIdx].Duration * 1000;
                _currentStepProgressMs = 0f; // Current step progress state machine
                SetNewGoalToDrones();
            }
            else
            {
                // After the last step the choregraphy loops back to step 0.
                _currentStepIdx = 0;
                _currentStepDurationMs = _steps[_currentStepIdx].Duration * 1000;
                _currentStepProgressMs = 0f; // Current step progress state machine
                SetNewGoalToDrones();
            }
        }

        // Update each flyingDrone animation after a new animation step set (or not)
        float newProgress = _currentStepProgressMs / _currentStepDurationMs;

        // Rounding guarantee
        if (newProgress > 1f)
            newProgress = 1f;

        foreach (var droneId in _flyingDrones.Keys)
            _flyingDrones[droneId].SetAnimationPositionProgress(newProgress);
    }

    // SYNCHRONIZATION METHODS -- Used only for the Android walkthrough mode
    public string GetStateSerialized()
    {   
        // The index grows on every call, so each serialized state is strictly newer than the
        // previous one.
        _stateIterationIdx++;
        // Format "iteration|choregraphy|step|durationMs|progressMs". Invariant culture keeps '.'
        // as the decimal separator for the receiver's parse.
        return $"{_stateIterationIdx.ToString()}|{_runningChoregraphy.ToString()}|{_currentStepIdx.ToString()}|{_currentStepDurationMs.ToString(CultureInfo.InvariantCulture)}|{_currentStepProgressMs.ToString(CultureInfo.InvariantCulture)}";
    }

    public void SetStateFromSerialized(string serializedState)
    {
        var splittedSerializedState = serializedState.Split("|");
        
        int receiedStateId = Int32.Parse(splittedSerializedState[0]); // See how new received state compare with the last recevied order

        // We wait for the next state received iteration idx
        if (_stateIterationIdx < receiedStateId)
        {
            _stateIterationIdx = receiedStateId;

            int runningChoregId = Int32.Parse(splittedSerializedState[1]);
            if (runningChoregId != _runningChoregraphy) // ... choregraphy are completly changed...
            {
                // Re-init sets the step to -1, so the step check below always accepts the received
                // step.
                InitChoregraphyByIdx(runningChoregId);
            }

            // ... OR MADE A STEP FORWARD
            int stepIdx = Int32.Parse(splittedSerializedState[2]);
            // Only forward moves are applied, plus the wrap from the last step to 0.
            if (_currentStepIdx < stepIdx ||
                (_currentStepIdx == _steps.Count - 1 && stepIdx == 0)) // Accept full choregraphy reset for client rewind chorepgraphy
            {
                _currentStepIdx = stepIdx;
                SetNewGoalToDrones();
                _currentStepDurationMs =  float.Parse(splittedSerializedState[3], CultureInfo.InvariantCulture);
                _currentStepProgressMs =  float.Parse(splittedSerializedState[4], CultureInfo.InvariantCulture);
            }
            else if (_currentStepIdx == stepIdx)
            {
                // Duration is taken from the sender even when the progress below is kept.
                _currentStepDurationMs =  float.Parse(splittedSerializedState[3], CultureInfo.InvariantCulture);

                // Only accept bigger progress (lost packet can sometimes happen on mobile devices and would cause interpolating backward)
                float receivedStepProgress = float.Parse(splittedSerializedState[4], CultureInfo.InvariantCulture);
                // Within one step, progress never moves backward.
                if (receivedStepProgress > _currentStepProgressMs)
                    _currentStepProgressMs =  receivedStepProgress;
            }
                        
        }
        else
        {   // So what can we do about it ? We can extrapolate the choregraphy progression and ajust when state is received.
            Logger.Warning("OutdoorFlyingDronesChoregraphy receied a synchronization message with an stateIterationIdx older than the last one received, was it a message lost on the network ? We skip it");
        }
    }

    // ----- PRIVATE METHODS

    // Deserialize the steps 
    private void InitFromSerializedData(string jsonData)
    {
        using (var jsonReader = new Newtonsoft.Json.JsonTextReader(new StringReader(jsonData)))
        {   
            // The parser is a flag-driven state machine: "steps" property, then its array, then
            // one object per step.
            bool nextObjectStartBeginToReadSteps = false;
            bool sibling1BeginToReadStepsSteps = false;
            bool arrayReadingBeggined = false;

            while (jsonReader.Read())
            {
                // A property named "steps" at any depth arms the parser.
                if (jsonReader.TokenType == Newtonsoft.Json.JsonToken.PropertyName && jsonReader.Value.ToString() == "steps")
                {   
                    nextObjectStartBeginToReadSteps = true;
                    continue;
                }
                else if (nextObjectStartBeginToReadSteps && jsonReader.TokenType == Newtonsoft.Json.JsonToken.StartArray)
                {   
                    nextObjectStartBeginToReadSteps = false;
                    sibling1BeginToReadStepsSteps = true;
                    continue;
                }
                else if (sibling1BeginToReadStepsSteps && !arrayReadingBeggined && jsonReader.TokenType == Newtonsoft.Json.JsonToken.StartObject)
                {   
                    _currentDeserializingStep = new OutdoorFlyingDronesChoregraphyStep();
                    _steps.Add(_currentDeserializingStep);
                    arrayReadingBeggined = true;
                    continue;
                }
                else if (arrayReadingBeggined && jsonReader.TokenType == Newtonsoft.Json.JsonToken.EndObject)
                {
                    _currentDeserializingStep = null;
                    arrayReadingBeggined = false;
                    continue;
                }
                else if (arrayReadingBeggined && jsonReader.TokenType == Newtonsoft.Json.JsonToken.PropertyName && String.IsNullOrEmpty(_currentDeserializingCellName))
                {
                    var name = jsonReader.Value.ToString();
                    if (name != "cells") // To skip all other words not following a ':'
                        _currentDeserializingCellName = name;

                    continue;
                }
                else if (arrayReadingBeggined && jsonReader.TokenType == Newtonsoft.Json.JsonToken.Integer && _currentDeserializingCellName == "duration" && _currentDeserializingStep.Duration == -1)
                {   
                    _currentDeserializingStep.Duration = Int32.Parse(jsonReader.Value.ToString());
                    _currentDeserializingCellName = null;
                    continue;
                }
                else if (arrayReadingBeggined && jsonReader.TokenType == Newtonsoft.Json.JsonToken.String && !String.IsNullOrEmpty(_currentDeserializingCellName))
                {
                    _currentDeserializingStep.CellCodeToDroneId[_currentDeserializingCellName] = jsonReader.Value.ToString();
                    _currentDeserializingCellName = "";
                    continue;
                }
            }
        }
    }
}
