using System.Collections.Generic;
using Vellevan.Core;

namespace Vellevan.Scripting
{
    // A level's answer: the figures the code made, or the reason they were not made.
    public sealed class LevelBodies
    {
        public readonly List<Figure> Figures = new List<Figure>();
        /// <summary>
        /// Null when the figures were made; otherwise says why not.
        /// </summary>
        public string Problem;
    }
}
