using System.Collections.Generic;

// One step of a flying drones choregraphy
public class OutdoorFlyingDronesChoregraphyStep
{
    /// <summary>
    /// Duration is in seconds. -1 means not read yet, and the parser only sets it while it is -1.
    /// </summary>
    public int Duration = -1;
    /// <summary>
    /// Keys are "x_z" grid cell codes.
    /// </summary>
    public Dictionary<string, string> CellCodeToDroneId = new Dictionary<string, string>();
}
