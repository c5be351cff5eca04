/// <summary>
/// Determine whether speed increases or decreases for car physics
/// </summary>
public enum ThrustOrBrake {
    Thrust,
    Brake,
}
