using System;

namespace Zennorio.Core
{
    /// <summary>
    /// A project made of components.
    /// </summary>
    public interface IProject
    {
        /// <summary>
        /// The first component of type <typeparamref name="T"/> with the given component type, or null.
        /// </summary>
        T FindComponent<T>(string componentType, StringComparer comparer) where T : ProjectComponentBase;
    }
}
