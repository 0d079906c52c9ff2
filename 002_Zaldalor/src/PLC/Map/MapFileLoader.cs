/*
 * Contract for map loaders: ReadFile parses a file into groups, GetGroup looks one up by name, and
 * subclasses record each group through AddGroupName.
 */
using System.Collections.Generic;
using Zaldalor.Logging;
using Zaldalor.Utils;
using Zaldalor.PLC.Model;

namespace Zaldalor.PLC.Map {
    public abstract class MapFileLoader {
        private static Logger logger = Logger.GetLogger();
        public abstract IList<Group> ReadFile(string path);
        public abstract Group GetGroup(string name);
        protected abstract void AddGroupName(string name, Group group);
        protected MapFileLoader() { }
    }
}
