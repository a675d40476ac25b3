// Stand-in for the point-of-sale host program's UI API, written for this project: the view manager prints each
// question to the run's output and reads the answer from a TextReader (standard input, or what a test hands in).
using System;
using System.IO;

namespace Brarovo.Front.Api.UI
{
    public partial interface IViewManager
    {
    }

    public sealed partial class TextViewManager : MarshalByRefObject, IViewManager
    {
        public TextViewManager(TextReader input, TextWriter output) { Input = input; Output = output; }
        public TextReader Input { get; }
        public TextWriter Output { get; }
    }
}
