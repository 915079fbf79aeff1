/*
 * Base for updatable resources. Update fetches or checks content and IsUpdated reports the state.
 * Dispose only raises a flag, which subclasses poll to stop their long loops.
 */
using System;

namespace Launcher_vellelix.Resources
{
    public abstract class Resource: IDisposable
    {
        protected bool dispose = false;

        public abstract bool Update();
        public virtual bool IsUpdated { get; protected set; }

        public Resource()
        {
            this.IsUpdated = false;
        }

        public virtual void Dispose()
        {
            dispose = true;
        }
    }
}
