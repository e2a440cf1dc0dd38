using System;

namespace Lornevia.Security
{
    /// <summary>
    /// Licence state of one option: enabled or not, its expiry and the licence number it maps to.
    /// </summary>
    public class OptionState
    {
        public bool OptionEnabled { get; set; }
        public DateTime ExpirationDate { get; set; }
        public string SoftWareOptNo { get; set; }

    }
}
