using System.Runtime.InteropServices;
using Xunit;

namespace RalraDor.Tests
{
    /// <summary>
    /// A test that needs the V8 JavaScript engine: skipped on Arm, where no V8 native library is served.
    /// </summary>
    public sealed class V8FactAttribute : FactAttribute
    {
        public V8FactAttribute()
        {
            // Every architecture but X64 is skipped, x86 included, not just Arm.
            if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
                Skip = "No linux-arm64 V8 native library is served: the JS engine cannot load on Arm";
        }
    }
}
