namespace Keystone.Update;

public enum UpdateStage { Verifying, Downloading, Installing, Complete }

/// <summary>How far a stage has come, in bytes.</summary>
public readonly record struct UpdateProgress(UpdateStage Stage, long Done, long Total)
{
    public double Fraction => Total == 0 ? 1 : (double)Done / Total;
}
