/// <summary>
/// Simple determination of whether our driving against cars or with cars
/// </summary>
public enum CarDriveMode {
    Drive,
    Reverse,
}
