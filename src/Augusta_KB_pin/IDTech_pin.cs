/*
 * Declares a lock object shared across the partial class, and a private record grouping a function
 * byte, length bounds, two text lines and a signature.
 */
namespace Augusta_KB_pin
{
  public partial class IDTech_pin
  {
    /// <summary>
    /// Being static, one lock instance is shared by every IDTech_pin object.
    /// </summary>
    static object dictLock = new object();

    private class SecureMessage
    {
      public byte function;
      public int minLen;
      public int maxLen;
      public string line1;
      public string line2;
      public byte[] signature;
    }
  }
}
