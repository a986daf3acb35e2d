using System.Diagnostics;
using System.Security.Cryptography;

namespace MeldeDex.Core.Vault;

/// <summary>Picks the key-derivation work that takes about a quarter second on this PC,
/// kept between a floor and a ceiling.</summary>
public static class VaultKdfCalibrator
{
    private static readonly TimeSpan Target = TimeSpan.FromMilliseconds(250);

    public static VaultKdfOptions Calibrate(VaultKdfOptions? minimum = null, VaultKdfOptions? maximum = null)
    {
        var min = minimum ?? new VaultKdfOptions(Iterations: 100_000);
        var max = maximum ?? new VaultKdfOptions(Iterations: 2_000_000);

        var watch = Stopwatch.StartNew();
        // One timed run at the minimum count; the cost is taken to grow linearly with iterations.
        Rfc2898DeriveBytes.Pbkdf2("calibrate", new byte[min.SaltLengthBytes], min.Iterations, HashAlgorithmName.SHA256, min.KeyLengthBytes);
        watch.Stop();

        // The 0.001 ms floor avoids dividing by zero. Example: 100,000 iterations in 50 ms gives
        // 0.0005 ms each, so 500,000 iterations for 250 ms.
        double perIteration = Math.Max(watch.Elapsed.TotalMilliseconds, 0.001) / min.Iterations;
        int iterations = (int)Math.Clamp(Target.TotalMilliseconds / perIteration, min.Iterations, max.Iterations);
        // Salt and key lengths come from the minimum options, not the maximum.
        return min with { Iterations = iterations };
    }
}
