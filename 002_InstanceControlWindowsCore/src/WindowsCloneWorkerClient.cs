namespace InstanceControl.Windows.Core;

/// <summary>Runs the clone worker, an outside program, and reads its JSON messages.</summary>
public sealed partial class WindowsCloneWorkerClient
{
    private const string PairingAlphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>
    /// The canonical XXXX-XXXX-XXXX-XXXX form of a typed pairing code: case, spaces and hyphens are
    /// ignored, and I, L, O and U are read as the digits and letter they are mistaken for.
    /// </summary>
    public static string NormalizePairingCode(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var characters = value.ToUpperInvariant()
            .Where(character => character is not (' ' or '-' or '\t'))
            .Select(character => character switch { 'I' or 'L' => '1', 'O' => '0', 'U' => 'V', _ => character })
            .ToArray();
        if (characters.Length != 16 || characters.Any(character => !PairingAlphabet.Contains(character)))
            throw new ArgumentException("A pairing code has sixteen characters from its alphabet.", nameof(value));
        var code = string.Join('-', new string(characters).Chunk(4).Select(chunk => new string(chunk)));
        return WindowsTransferPublicIdentity.IsPairingCode(code) ? code : throw new ArgumentException("The pairing code is invalid.", nameof(value));
    }
}
