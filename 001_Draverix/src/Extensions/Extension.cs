/*
 * Base class for extensions. By default Disable returns false and GetCommands returns null, and
 * subclasses override either. Project and Vegas forward to Module's shared host instance.
 */
using System.Collections.Generic;
using ScriptPortal.Vegas;

namespace Draverix.Extensions
{
    class Extension
    {
        public virtual bool Disable()
        {
            return false;
        }

        public virtual IList<CustomCommand> GetCommands()
        {
            return null;
        }

        public Project Project
        {
            get
            {
                return Module.Vegas.Project;
            }
        }

        public Vegas Vegas
        {
            get
            {
                return Module.Vegas;
            }
        }
    }
}
