using System;
using System.Windows.Forms;
using Xarial.XCad;
using Xarial.XCad.Base.Enums;
using Xarial.XCad.Extensions;
using Xarial.XCad.SolidWorks;

namespace WelteRa
{
    /// <summary>
    /// An indexed point with its X and Y coordinates.
    /// </summary>
    struct ChosenPoint
    {
        /// <summary>
        /// Index and coordinates are plain fields with no checks, so any int or double is accepted.
        /// </summary>
        public int Index;
        public double X;
        public double Y;
    }
}
