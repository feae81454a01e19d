using System;

namespace VellaTro.dotNet.Core
{
    public interface IClrObject
    {
        /// <summary>
        /// The type of the wrapped object, not that of the wrapper.
        /// </summary>
        Type GetType();
    }
}
