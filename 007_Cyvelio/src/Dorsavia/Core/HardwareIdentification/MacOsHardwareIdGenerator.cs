/*
 * Produces a macOS hardware ID by running a shell pipeline that extracts the Hardware UUID line
 * from system_profiler and hashing that output. GenerateAsync checks the platform, starts the
 * injected process, waits for it to exit, then reads its standard output. The process is owned by
 * this class and released in Dispose.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

using Dorsavia.Core.System.Diagnostics;
using Dorsavia.Core.System.Runtime.InteropServices;
using Dorsavia.Core.Validation;

namespace Dorsavia.Core.HardwareIdentification;

[global::System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
[SuppressMessage("Maintainability", "CA1515:Consider making public types internal")]
[SuppressMessage("Design", "CA1031:Do not catch general exception types")]
[SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "<Pending>")]
internal class MacOsHardwareIdGenerator : IHardwareIdGenerator, IDisposable
{
   private readonly IProcess _process;
   private readonly IRuntimeInformation _runtimeInformation;

   public MacOsHardwareIdGenerator(IProcess process, IRuntimeInformation runtimeInformation)
   {
      _process = ThrowHelper.ThrowIfNull(process, nameof(process));
      // A null process throws, while a null runtime information falls back to the real wrapper.
      _runtimeInformation = runtimeInformation ?? new RuntimeInformationWrapper();
   }

   public async Task<string> GenerateAsync()
   {
      if (!_runtimeInformation.IsMacOs())
      {
         throw new PlatformNotSupportedException("MacOsHardwareIdGenerator can only be used on macOS/OSX platforms");
      }

      // sed replaces the matching line with only the text captured after the label, so the output
      // carries the UUID rather than the full report.
      _process.Start("zsh", "-c \"system_profiler SPHardwareDataType | grep 'Hardware UUID:' | sed -E 's/.*Hardware UUID:\\s(.+)/\\1/'\" ");

      await _process.WaitForExitAsync().ConfigureAwait(false);
      // A nonzero exit throws before any output is read, so no hash is made from a failed run.
      if (_process.ExitCode != 0)
      {
         throw new InvalidOperationException("Failed to read device Hardware UUID, cannot generate hardware ID");
      }

      // The whole output text is hashed unchanged, including any surrounding whitespace.
      string hardwareIdString = await _process.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
      string id = await HardwareIdHash.GenerateHashAsync(hardwareIdString).ConfigureAwait(false);
      return id;
   }
   #region IDisposable

   private bool _disposed;

   /// <summary>
   /// The flag makes repeated Dispose calls do nothing.
   /// </summary>
   protected virtual void Dispose(bool disposing)
   {
      if (!_disposed)
      {
         if (disposing)
         {
            _process?.Dispose();
         }
         _disposed = true;
      }
   }

   public void Dispose()
   {
      Dispose(disposing: true);
      GC.SuppressFinalize(this);
   }
   #endregion IDisposable
}
