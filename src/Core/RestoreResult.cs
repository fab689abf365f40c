namespace PacketHound.Core;

/// <summary>How much of a backup came straight back.</summary>
public record RestoreResult(int Rules, int InstallerRules, int Expired);
