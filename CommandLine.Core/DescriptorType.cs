using System;
using RailwaySharp.ErrorHandling;

namespace CommandLine.Core {
    /// <summary>
    /// Kinds of option arity; each option value is sorted into exactly one.
    /// </summary>
    internal enum DescriptorType {
        Scalar = 0, // Option needs single value; e.g. -f file.txt
        Boolean = 1, // Option resolves to true or false; e.g. -a
        Sequence = 2 // Option needs multiple values; e.g. -i file1.txt file2.txt file3.txt
    }
}
