/*
 * Holds the synchronised pose of an avatar and converts it to and from a pipe-separated text
 * record of twelve fields: scale, root position and rotation, the head, left-hand and right-hand
 * rotator positions and rotations, a snap-turn angle, and two leg animator values. Initialize must
 * run first, because it resolves every bone and IK object by child name and sets up the legs
 * controller that both GetMoveInfo and UpdateMoveInfo use. UpdateMoveInfo validates the whole
 * record before it changes anything. On success it stores the current world transforms as base
 * values and the received ones as goals. GetMoveInfo writes the goals back out in the same order
 * and clears HasChanged.
 */
using RalraDor.Metaverse.FakeUnity;
using System.Globalization;

public class PassiveAvatarMotion
{
    /// <summary>
    /// Set true by each accepted UpdateMoveInfo and reset by GetMoveInfo, so it shows whether a
    /// valid record has arrived since the last read.
    /// </summary>
    public bool HasChanged { get; private set; }
    /// <summary>
    /// Uniform scale applied to the prefab instance when a record is accepted; it also scales the
    /// 0.4 elbow distance in the hand methods. Starts at 1.
    /// </summary>
    private float _avatarScaleRatio = 1f;
    private GameObject _mainGO;
    private GameObject _avatarPrefabInstance;
    private GameObject _avatarRigging;
    private GameObject _avatarIKContainer;
    /// <summary>
    /// Each *_base field keeps the world value the transform had when a record was accepted, and
    /// each *_goal field keeps the received value; GetMoveInfo sends only the goals.
    /// </summary>
    private Vector3 _position_base;
    private Quaternion _rotation_base = Quaternion.identity;
    private Vector3 _position_goal;
    private Quaternion _rotation_goal = Quaternion.identity;
    /// <summary>
    /// Degrees used as the Y Euler angle of the rigging's local rotation in
    /// LateUpdateHeadPositionAndRotation, and echoed as field 9 of the record.
    /// </summary>
    private float _rotateOffsetDueToSnapTurn = 0f;
    private Vector3 _avatarIKTargetForHeadRotator_position_base;
    private Quaternion _avatarIKTargetForHeadRotator_rotation_base = Quaternion.identity;
    private Vector3 _avatarIKTargetForHeadRotator_position_goal;
    private Quaternion _avatarIKTargetForHeadRotator_rotation_goal = Quaternion.identity;
    private Vector3 _avatarIKTargetForLeftHandRotator_position_base;
    private Quaternion _avatarIKTargetForLeftHandRotator_rotation_base = Quaternion.identity;
    private Vector3 _avatarIKTargetForLeftHandRotator_position_goal;
    private Quaternion _avatarIKTargetForLeftHandRotator_rotation_goal = Quaternion.identity;
    private Vector3 _avatarIKTargetForRightHandRotator_position_base;
    private Quaternion _avatarIKTargetForRightHandRotator_rotation_base = Quaternion.identity;
    private Vector3 _avatarIKTargetForRightHandRotator_position_goal;
    private Quaternion _avatarIKTargetForRightHandRotator_rotation_goal = Quaternion.identity;
    private GameObject _avatarIKTargetForHeadRotator;
    private GameObject _avatarIKTargetForHeadTargetReference;
    private GameObject _avatarIKTargetForHeadHintReference;
    private GameObject _avatarIKTargetForHeadRootReference;
    private GameObject _avatarBoneCrane;
    private GameObject _avatarBoneVisage;
    private GameObject _avatarBoneVisageEnd;
    private GameObject _avatarIKTargetForLeftHandRotator;
    private GameObject _avatarIKTargetForLeftHandTargetReference;
    private GameObject _avatarIKTargetLeftWristReference;
    private GameObject _avatarIKTargetForLeftHandHintReference;
    private GameObject _avatarIKConstrainedForLeftElbow;
    private GameObject _avatarBonePoigneeLeft;
    private GameObject _avatarBoneOmoplateLeft;
    private GameObject _avatarBoneAvantBrasLeft;
    private GameObject _avatarIKTargetForRightHandRotator;
    private GameObject _avatarIKTargetForRightHandTargetReference;
    private GameObject _avatarIKTargetRightWristReference;
    private GameObject _avatarIKTargetForRightHandHintReference;
    private GameObject _avatarIKConstrainedForRightElbow;
    private GameObject _avatarBonePoigneeRight;
    private GameObject _avatarBonePoigneeRight003;
    private GameObject _avatarBoneOmoplateRight;
    private GameObject _avatarBoneAvantBrasRight;
    /// <summary>
    /// Reset to 0 by each accepted record and increased by Update with the frame time.
    /// </summary>
    private float _secondsSinceLastPacket = 0f;
    private int _awaitedPacketCountPerSecond = 4;

    /// <summary>
    /// Each lookup dereferences the child it finds without a null check, so the prefab must contain
    /// every named child at exactly these paths.
    /// </summary>
    public void Initialize(GameObject mainGO)
    {
        _mainGO = mainGO;

        // Everything below hangs off avatar_guardian: the Armature bone tree and the
        // IK_contraintes container of IK targets.
        _avatarPrefabInstance = mainGO.transform.Find("avatar_guardian").gameObject;
        _avatarRigging = _avatarPrefabInstance.transform.Find("Armature").gameObject;
        _avatarIKContainer = _avatarPrefabInstance.transform.Find("IK_contraintes").gameObject;

        _avatarIKTargetForHeadRotator = _avatarIKContainer.transform.Find("IK_visage").Find("IK_visage_rotator").gameObject;
        _avatarIKTargetForHeadTargetReference = _avatarIKTargetForHeadRotator.transform.Find("IK_visage_target_reference").gameObject;
        _avatarIKTargetForHeadHintReference = _avatarIKTargetForHeadRotator.transform.Find("IK_visage_hint_reference").gameObject;
        _avatarIKTargetForHeadRootReference = _avatarIKTargetForHeadRotator.transform.Find("IK_visage_root_reference").gameObject;
        // The crane bone is reached through the spine chain colonne.1 to colonne.4 and then coup;
        // visage and visage_end sit below it.
        _avatarBoneCrane = _avatarRigging.transform.Find("colonne.1").Find("colonne.2").Find("colonne.3").Find("colonne.4").Find("coup").Find("crane").gameObject;
        _avatarBoneVisage = _avatarBoneCrane.transform.Find("visage").gameObject;
        _avatarBoneVisageEnd = _avatarBoneVisage.transform.Find("visage_end").gameObject;

        _avatarIKTargetForLeftHandRotator = _avatarIKContainer.transform.Find("IK_main_gauche_contrainte").Find("IK_main_gauche_contrainte_rotator").gameObject;
        _avatarIKTargetForLeftHandTargetReference = _avatarIKTargetForLeftHandRotator.transform.Find("IK_main_gauche_contrainte_target_reference").gameObject;
        _avatarIKTargetLeftWristReference = _avatarIKTargetForLeftHandTargetReference.transform.Find("IK_poignet_gauche_reference").gameObject;
        _avatarIKTargetForLeftHandHintReference = _avatarIKTargetForLeftHandRotator.transform.Find("IK_main_gauche_contrainte_hint_reference").gameObject;
        _avatarIKConstrainedForLeftElbow = _avatarIKContainer.transform.Find("IK_coude_gauche_contrainte").gameObject;
        // On the left side omoplate_L sits under clavicule_L, while omoplate_R on the right hangs
        // directly from colonne.4.
        _avatarBoneOmoplateLeft = _avatarRigging.transform.Find("colonne.1").Find("colonne.2").Find("colonne.3").Find("colonne.4").Find("clavicule_L").Find("omoplate_L").gameObject;
        _avatarBoneAvantBrasLeft = _avatarBoneOmoplateLeft.transform.Find("avant.bras_L").gameObject;
        _avatarBonePoigneeLeft = _avatarBoneAvantBrasLeft.transform.Find("poignee_L").gameObject;

        _avatarIKTargetForRightHandRotator = _avatarIKContainer.transform.Find("IK_main_droite_contrainte").Find("IK_main_droite_contrainte_rotator").gameObject;
        _avatarIKTargetForRightHandTargetReference = _avatarIKTargetForRightHandRotator.transform.Find("IK_main_droite_contrainte_target_reference").gameObject;
        _avatarIKTargetRightWristReference = _avatarIKTargetForRightHandTargetReference.transform.Find("IK_poignet_droit_reference").gameObject;
        _avatarIKTargetForRightHandHintReference = _avatarIKTargetForRightHandRotator.transform.Find("IK_main_droite_contrainte_hint_reference").gameObject;
        _avatarIKConstrainedForRightElbow = _avatarIKContainer.transform.Find("IK_coude_droit_contrainte").gameObject;
        _avatarBoneOmoplateRight = _avatarRigging.transform.Find("colonne.1").Find("colonne.2").Find("colonne.3").Find("colonne.4").Find("omoplate_R").gameObject;
        _avatarBoneAvantBrasRight = _avatarBoneOmoplateRight.transform.Find("avant.bras_R").gameObject;
        _avatarBonePoigneeRight = _avatarBoneAvantBrasRight.transform.Find("poignee_R").gameObject;
        // poignee_R.003 shares poignee_R's parent, avant.bras_R.
        _avatarBonePoigneeRight003 = _avatarBoneAvantBrasRight.transform.Find("poignee_R.003").gameObject;

        // The legs controller is a component on colonne.1; its values are read in GetMoveInfo and
        // written in UpdateMoveInfo.
        _legsAnimController = _avatarRigging.transform.Find("colonne.1").GetComponent<LegsAnimController>();
        _legsAnimController.Initialize(false);
    }

    /// <summary>
    /// Builds the record in the exact field order that UpdateMoveInfo parses, so its output can be
    /// fed back in. With untouched defaults it begins "1|0;0;0|1;0;0;0|…", because identity is
    /// written w first.
    /// </summary>
    public string GetMoveInfo()
    {
        HasChanged = false;

        // Supplies the last two fields, x then y.
        Vector2 legsAnimatorValues = _legsAnimController.GetAnimatorValues();

        return _avatarScaleRatio.ToString(CultureInfo.InvariantCulture) + "|"
            + SerializeVector3(DoShiftPosIfRequired(_position_goal)) + "|"
            + SerializeQuaternion(_rotation_goal) + "|"
            + SerializeVector3(DoShiftPosIfRequired(_avatarIKTargetForHeadRotator_position_goal)) + "|"
            + SerializeQuaternion(_avatarIKTargetForHeadRotator_rotation_goal) + "|"
            + SerializeVector3(DoShiftPosIfRequired(_avatarIKTargetForLeftHandRotator_position_goal)) + "|"
            + SerializeQuaternion(_avatarIKTargetForLeftHandRotator_rotation_goal) + "|"
            + SerializeVector3(DoShiftPosIfRequired(_avatarIKTargetForRightHandRotator_position_goal)) + "|"
            + SerializeQuaternion(_avatarIKTargetForRightHandRotator_rotation_goal) + "|"
            + _rotateOffsetDueToSnapTurn.ToString(CultureInfo.InvariantCulture) + "|"
            + legsAnimatorValues.x.ToString(CultureInfo.InvariantCulture) + "|"
            + legsAnimatorValues.y.ToString(CultureInfo.InvariantCulture)
            ;
    }

    /// <summary>
    /// Copied from doPositionShift by the last accepted UpdateMoveInfo; it decides whether
    /// GetMoveInfo shifts positions.
    /// </summary>
    private bool _doShiftPosBeforeMirror = false;
    private LegsAnimController _legsAnimController = null;

    /// <summary>
    /// Moves a position 2 units along -X when the flag is set, so (5,1,3) becomes (3,1,3);
    /// otherwise it returns the input unchanged. Rotations are never shifted.
    /// </summary>
    public Vector3 DoShiftPosIfRequired(Vector3 origPos)
    {
        if (!_doShiftPosBeforeMirror)
        {
            return origPos;
        }
        Vector3 goalPos = origPos;
        goalPos.x = goalPos.x - 2.0f;
        return goalPos;
    }
    /// <summary>
    /// Applies a record made by GetMoveInfo. The result is all or nothing: either every field is
    /// stored or the state stays exactly as it was.
    /// </summary>
    public void UpdateMoveInfo(string moveInfo, bool doPositionShift = false)
    {
        // A null record is ignored and leaves HasChanged unchanged.
        if (moveInfo == null)
        {
            return;
        }

        // StringSplitOptions.None keeps empty fields, so field positions stay aligned and an empty
        // field fails its parse rather than shifting the ones after it.
        string[] values = moveInfo.Split(new string[] { "|" }, System.StringSplitOptions.None);

        // All twelve fields are parsed into locals before any field is assigned. A short record
        // such as "1|0;0;0" (two fields) or any bad number returns early, and fields after the
        // twelfth are ignored.
        if (values.Length < 12
            || !TryParseFloat(values[0], out float avatarScaleRatio)
            || !TryParseVector3(values[1], out Vector3 positionGoal)
            || !TryParseQuaternion(values[2], out Quaternion rotationGoal)
            || !TryParseVector3(values[3], out Vector3 headPositionGoal)
            || !TryParseQuaternion(values[4], out Quaternion headRotationGoal)
            || !TryParseVector3(values[5], out Vector3 leftHandPositionGoal)
            || !TryParseQuaternion(values[6], out Quaternion leftHandRotationGoal)
            || !TryParseVector3(values[7], out Vector3 rightHandPositionGoal)
            || !TryParseQuaternion(values[8], out Quaternion rightHandRotationGoal)
            || !TryParseFloat(values[9], out float rotateOffsetDueToSnapTurn)
            || !TryParseFloat(values[10], out float xAnimatorValue)
            || !TryParseFloat(values[11], out float yAnimatorValue))
        {
            return;
        }

        HasChanged = true;

        _secondsSinceLastPacket = 0;

        _avatarScaleRatio = avatarScaleRatio;
        // The scale goes on the prefab instance, not on the main object, so the main object's
        // transform stays unscaled.
        _avatarPrefabInstance.transform.localScale = new Vector3(_avatarScaleRatio, _avatarScaleRatio, _avatarScaleRatio);

        // Bases are read from the live transforms at this moment, before the goals are replaced.
        _position_base = _mainGO.transform.position;
        _rotation_base = _mainGO.transform.rotation;
        _position_goal = positionGoal;
        _rotation_goal = rotationGoal;

        _avatarIKTargetForHeadRotator_position_base = _avatarIKTargetForHeadRotator.transform.position;
        _avatarIKTargetForHeadRotator_rotation_base = _avatarIKTargetForHeadRotator.transform.rotation;
        _avatarIKTargetForHeadRotator_position_goal = headPositionGoal;
        _avatarIKTargetForHeadRotator_rotation_goal = headRotationGoal;

        _avatarIKTargetForLeftHandRotator_position_base = _avatarIKTargetForLeftHandRotator.transform.position;
        _avatarIKTargetForLeftHandRotator_rotation_base = _avatarIKTargetForLeftHandRotator.transform.rotation;
        _avatarIKTargetForLeftHandRotator_position_goal = leftHandPositionGoal;
        _avatarIKTargetForLeftHandRotator_rotation_goal = leftHandRotationGoal;

        _avatarIKTargetForRightHandRotator_position_base = _avatarIKTargetForRightHandRotator.transform.position;
        _avatarIKTargetForRightHandRotator_rotation_base = _avatarIKTargetForRightHandRotator.transform.rotation;
        _avatarIKTargetForRightHandRotator_position_goal = rightHandPositionGoal;
        _avatarIKTargetForRightHandRotator_rotation_goal = rightHandRotationGoal;

        _rotateOffsetDueToSnapTurn = rotateOffsetDueToSnapTurn;

        // The received leg values are pushed straight into the controller rather than stored here.
        _legsAnimController.SetAnimatorValues(new Vector2(xAnimatorValue, yAnimatorValue));

        // Set last, so the shift affects only later GetMoveInfo calls.
        _doShiftPosBeforeMirror = doPositionShift;
    }

    /// <summary>
    /// Places the main object directly and puts the IK goals at fixed heights above it: head +1.8
    /// and both hands +1.2. For example, (2,0,5) gives a head goal of (2,1.8,5). _position_goal is
    /// not touched, so GetMoveInfo still reports the last received root goal.
    /// </summary>
    public void SetPosition(Vector3 newPos)
    {
        // Only used for remote avatar : set position directly
        _mainGO.transform.position = newPos;

        _avatarIKTargetForHeadRotator_position_goal = new Vector3(newPos.x, newPos.y + 1.8f, newPos.z);
        _avatarIKTargetForLeftHandRotator_position_goal = new Vector3(newPos.x, newPos.y + 1.2f, newPos.z);
        _avatarIKTargetForRightHandRotator_position_goal = new Vector3(newPos.x, newPos.y + 1.2f, newPos.z);
    }

    public void AvoidMainPositionUpdates()
    {
    }
    public void Update(float timeDelta)
    {
        // Grows until the next accepted record resets it.
        _secondsSinceLastPacket += timeDelta;

        float awaitedPacketCountBasedOnTimeSinceLastPacket = _secondsSinceLastPacket * _awaitedPacketCountPerSecond;
    }

    public void LateUpdate()
    {
    }

    /// <summary>
    /// Copies the head IK reference transforms onto the bones: visage_end follows the target
    /// reference, visage the hint reference and crane the root reference. All positions are set
    /// first, then all rotations.
    /// </summary>
    private void LateUpdateHeadPositionAndRotation()
    {
        // Head rotator target
        _avatarBoneVisageEnd.transform.position = _avatarIKTargetForHeadTargetReference.transform.position;

        // visage_visage
        _avatarBoneVisage.transform.position = _avatarIKTargetForHeadHintReference.transform.position;

        // crane
        _avatarBoneCrane.transform.position = _avatarIKTargetForHeadRootReference.transform.position;
        // The rigging follows the root reference in X and Z, 0.13 to the -X side of it, and keeps
        // its own height.
        _avatarRigging.transform.position = new Vector3(_avatarIKTargetForHeadRootReference.transform.position.x - 0.13f, _avatarRigging.transform.position.y, _avatarIKTargetForHeadRootReference.transform.position.z);

        // Head rotator target
        _avatarBoneVisageEnd.transform.rotation = _avatarIKTargetForHeadTargetReference.transform.rotation;

        // visage_visage
        _avatarBoneVisage.transform.rotation = _avatarIKTargetForHeadHintReference.transform.rotation;

        // crane
        _avatarBoneCrane.transform.rotation = _avatarIKTargetForHeadRootReference.transform.rotation;
        // The local rotation is reset each call before RotateAround, so the turn does not build up
        // from frame to frame. The next line then spins the rigging about world up around the root
        // reference by that reference's yaw + 90; a yaw of 30 gives 120 degrees.
        _avatarRigging.transform.localRotation = Quaternion.Euler(new Vector3(-90f, _rotateOffsetDueToSnapTurn, 0f));
        _avatarRigging.transform.RotateAround(_avatarIKTargetForHeadRootReference.transform.position, new Vector3(0, 1, 0), _avatarIKTargetForHeadRootReference.transform.rotation.eulerAngles.y + 90);
    }

    /// <summary>
    /// Solves the left arm with a fixed upper-arm length. The elbow is placed first, then the
    /// forearm, then the omoplate, then the forearm again, and finally the wrist.
    /// </summary>
    private void LateUpdateLeftHandPositionAndRotation()
    {
        // IK constrained elbow
        _avatarIKConstrainedForLeftElbow.transform.position = _avatarIKTargetForLeftHandHintReference.transform.position;
        // Aiming the elbow from the hint at the omoplate sets its facing direction. The next lines
        // move it onto the omoplate and back along that direction by 0.4 × scale, so it ends on
        // the omoplate-to-hint line; a scale of 1.5 gives 0.6.
        _avatarIKConstrainedForLeftElbow.transform.LookAt(_avatarBoneOmoplateLeft.transform.position, Vector3.up);
        float elbowRecalculatedDistanceFromOmoplate = 0.4f * _avatarScaleRatio;
        _avatarIKConstrainedForLeftElbow.transform.position = _avatarBoneOmoplateLeft.transform.position;
        _avatarIKConstrainedForLeftElbow.transform.Translate(new Vector3(0f, 0f, elbowRecalculatedDistanceFromOmoplate * -1.0f));


        // Avant bras
        _avatarBoneAvantBrasLeft.transform.position = _avatarIKConstrainedForLeftElbow.transform.position;
        _avatarBoneAvantBrasLeft.transform.LookAt(_avatarIKTargetForLeftHandTargetReference.transform.position, Vector3.up);
        // After LookAt, the bone is turned 90 about X and then about Y by the target reference's Z
        // Euler angle minus 180; a Z of 200 gives a Y turn of 20.
        _avatarBoneAvantBrasLeft.transform.Rotate(new Vector3(90, 0, 0));
        _avatarBoneAvantBrasLeft.transform.Rotate(new Vector3(0, _avatarIKTargetForLeftHandTargetReference.transform.rotation.eulerAngles.z - 180, 0));

        // Omoplate
        _avatarBoneOmoplateLeft.transform.LookAt(_avatarIKConstrainedForLeftElbow.transform.position, Vector3.up);
        _avatarBoneOmoplateLeft.transform.Rotate(new Vector3(90, 0, 0));
        // The left omoplate gets +90 about Y; the right side uses -90.
        _avatarBoneOmoplateLeft.transform.Rotate(new Vector3(0, 90, 0));

        // Avant bras
        _avatarBoneAvantBrasLeft.transform.position = _avatarIKConstrainedForLeftElbow.transform.position;
        _avatarBoneAvantBrasLeft.transform.LookAt(_avatarIKTargetForLeftHandTargetReference.transform.position, Vector3.up);
        _avatarBoneAvantBrasLeft.transform.Rotate(new Vector3(90, 0, 0));
        _avatarBoneAvantBrasLeft.transform.Rotate(new Vector3(0, _avatarIKTargetForLeftHandTargetReference.transform.rotation.eulerAngles.z - 180, 0));

        // Poignee
        _avatarBonePoigneeLeft.transform.position = _avatarIKTargetForLeftHandTargetReference.transform.position;
        // The poignee takes its position from the hand target reference but its rotation from the
        // wrist reference beneath it.
        _avatarBonePoigneeLeft.transform.rotation = _avatarIKTargetLeftWristReference.transform.rotation;
    }
    /// <summary>
    /// Same sequence as the left arm on the right-side objects, with the omoplate Y turn of -90.
    /// </summary>
    private void LateUpdateRightHandPositionAndRotation()
    {
        // IK constrained elbow
        _avatarIKConstrainedForRightElbow.transform.position = _avatarIKTargetForRightHandHintReference.transform.position;
        _avatarIKConstrainedForRightElbow.transform.LookAt(_avatarBoneOmoplateRight.transform.position, Vector3.up);
        float elbowRecalculatedDistanceFromOmoplate = 0.4f * _avatarScaleRatio;
        _avatarIKConstrainedForRightElbow.transform.position = _avatarBoneOmoplateRight.transform.position;
        _avatarIKConstrainedForRightElbow.transform.Translate(new Vector3(0f, 0f, elbowRecalculatedDistanceFromOmoplate * -1.0f));

        // Avant bras
        _avatarBoneAvantBrasRight.transform.position = _avatarIKConstrainedForRightElbow.transform.position;
        _avatarBoneAvantBrasRight.transform.LookAt(_avatarIKTargetForRightHandTargetReference.transform.position, Vector3.up);
        _avatarBoneAvantBrasRight.transform.Rotate(new Vector3(90, 0, 0));
        _avatarBoneAvantBrasRight.transform.Rotate(new Vector3(0, _avatarIKTargetForRightHandTargetReference.transform.rotation.eulerAngles.z - 180, 0));

        // Omoplate
        _avatarBoneOmoplateRight.transform.LookAt(_avatarIKConstrainedForRightElbow.transform.position, Vector3.up);
        _avatarBoneOmoplateRight.transform.Rotate(new Vector3(90, 0, 0));
        _avatarBoneOmoplateRight.transform.Rotate(new Vector3(0, -90, 0));

        // Avant bras
        _avatarBoneAvantBrasRight.transform.position = _avatarIKConstrainedForRightElbow.transform.position;
        _avatarBoneAvantBrasRight.transform.LookAt(_avatarIKTargetForRightHandTargetReference.transform.position, Vector3.up);
        _avatarBoneAvantBrasRight.transform.Rotate(new Vector3(90, 0, 0));
        _avatarBoneAvantBrasRight.transform.Rotate(new Vector3(0, _avatarIKTargetForRightHandTargetReference.transform.rotation.eulerAngles.z - 180, 0));

        // Poignee
        _avatarBonePoigneeRight.transform.position = _avatarIKTargetForRightHandTargetReference.transform.position;
        _avatarBonePoigneeRight.transform.rotation = _avatarIKTargetRightWristReference.transform.rotation;
    }

    /// <summary>
    /// The invariant culture always writes '.' as the decimal point, so 1.5 becomes "1.5" in every
    /// locale and the ';' and '|' separators stay unambiguous.
    /// </summary>
    private string SerializeVector3(Vector3 v)
    {
        return v.x.ToString(CultureInfo.InvariantCulture) + ";" + v.y.ToString(CultureInfo.InvariantCulture) + ";" + v.z.ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Written in w;x;y;z order, while the Quaternion constructor takes (x, y, z, w), so both
    /// parsers reorder the values.
    /// </summary>
    private string SerializeQuaternion(Quaternion q)
    {
        return q.w.ToString(CultureInfo.InvariantCulture) + ";" + q.x.ToString(CultureInfo.InvariantCulture) + ";" + q.y.ToString(CultureInfo.InvariantCulture) + ";" + q.z.ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Throwing form of TryParseVector3: float.Parse raises FormatException on bad text, and fewer
    /// than three parts gives an index exception.
    /// </summary>
    private Vector3 ParseVector3(string s)
    {
        string[] posSerialized = s.Split(new string[] { ";" }, System.StringSplitOptions.None);
        float x = float.Parse(posSerialized[0], CultureInfo.InvariantCulture);
        float y = float.Parse(posSerialized[1], CultureInfo.InvariantCulture);
        float z = float.Parse(posSerialized[2], CultureInfo.InvariantCulture);
        return new Vector3(x, y, z);
    }
    private Quaternion ParseQuaternion(string s)
    {
        string[] qSerialized = s.Split(new string[] { ";" }, System.StringSplitOptions.None);
        float w = float.Parse(qSerialized[0], CultureInfo.InvariantCulture);
        float x = float.Parse(qSerialized[1], CultureInfo.InvariantCulture);
        float y = float.Parse(qSerialized[2], CultureInfo.InvariantCulture);
        float z = float.Parse(qSerialized[3], CultureInfo.InvariantCulture);
        return new Quaternion(x, y, z, w);
    }
    /// <summary>
    /// Accepts signs, exponents and ',' thousands grouping in the invariant culture, so "1,000.5"
    /// gives 1000.5. "NaN" and "Infinity" parse but fail IsFinite, so no non-finite value can reach
    /// a transform.
    /// </summary>
    private static bool TryParseFloat(string s, out float value)
    {
        return float.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value)
            && float.IsFinite(value);
    }
    /// <summary>
    /// Needs at least three ';' parts, ignores any extras, and leaves v as default when it returns
    /// false.
    /// </summary>
    private bool TryParseVector3(string s, out Vector3 v)
    {
        v = default;
        string[] posSerialized = s.Split(new string[] { ";" }, System.StringSplitOptions.None);
        if (posSerialized.Length < 3
            || !TryParseFloat(posSerialized[0], out float x)
            || !TryParseFloat(posSerialized[1], out float y)
            || !TryParseFloat(posSerialized[2], out float z))
        {
            return false;
        }
        v = new Vector3(x, y, z);
        return true;
    }
    /// <summary>
    /// Reads w;x;y;z and does not normalise, so the quaternion is stored exactly as received.
    /// </summary>
    private bool TryParseQuaternion(string s, out Quaternion q)
    {
        q = default;
        string[] qSerialized = s.Split(new string[] { ";" }, System.StringSplitOptions.None);
        if (qSerialized.Length < 4
            || !TryParseFloat(qSerialized[0], out float w)
            || !TryParseFloat(qSerialized[1], out float x)
            || !TryParseFloat(qSerialized[2], out float y)
            || !TryParseFloat(qSerialized[3], out float z))
        {
            return false;
        }
        q = new Quaternion(x, y, z, w);
        return true;
    }
}
