/*
 * Obsolete alias that inherits every static helper from AppUtils.
 */
using System;

namespace Zaldalor.Utils.Win32 {
  [Obsolete("Use Zaldalor.Utils.AppUtils")]
  public class WindowsUtils : AppUtils {
  }
}
