/*
 * Walks the parallel name, value and type arrays of a serialized member list, one position at a
 * time. The constructor keeps references to the arrays, not copies, and limits the walk to the
 * first numItems entries. MoveNext advances _pos and records in _current whether the position is
 * valid. Every accessor throws InvalidOperationException when it is not.
 */
namespace TalraZo.System.Runtime.Serialization
{
    using global::System;
    using global::System.Collections;
    using TalraZo;

    public sealed class SerializationInfoEnumerator: IEnumerator
    {
        /// <summary>
        /// True only between a successful MoveNext and the next failing MoveNext or a Reset.
        /// </summary>
        private bool _current;
        private int _pos;
        private object[] objectData;
        private string[] objectName;
        private int _endPos;
        private Type[] objectType;

        internal SerializationInfoEnumerator(string[] Keys, object[] Values, Type[] Types, int numItems)
        {
            objectName = Keys;
            objectData = Values;
            objectType = Types;
            // Example: numItems 2 gives _endPos 1, so MoveNext returns true twice and then false.
            // With numItems 0, the first call already returns false.
            _endPos = numItems - 1;
            _pos = -1;
        }

        public bool MoveNext()
        {
            if (_pos < _endPos)
            {
                _pos++;
                _current = true;
            }
            else
            {
                // At the end _pos stays on the last item, but clearing _current makes every
                // accessor throw.
                _current = false;
            }
            return _current;
        }

        public void Reset()
        {
            _pos = -1;
            _current = false;
        }

        /// <summary>
        /// Each read builds a new SerializationEntry from the three arrays at the current position.
        /// </summary>
        public SerializationEntry Current
        {
            get
            {
                if (_current == false)
                    throw new InvalidOperationException(AssemblyResources.InvalidOperation_EnumOpCantHappen);
                return new SerializationEntry(objectName[_pos], objectData[_pos], objectType[_pos]);
            }
        }

        public string Name
        {
            get
            {
                if (_current == false)
                    throw new InvalidOperationException(AssemblyResources.InvalidOperation_EnumOpCantHappen);
                return objectName[_pos];
            }
        }

        public Type ObjectType
        {
            get
            {
                if (_current == false)
                    throw new InvalidOperationException(AssemblyResources.InvalidOperation_EnumOpCantHappen);
                return objectType[_pos];
            }
        }

        /// <summary>
        /// The non-generic IEnumerator view returns the same entry boxed as object.
        /// </summary>
        object IEnumerator.Current
        {
            get
            {
                if (_current == false)
                    throw new InvalidOperationException(AssemblyResources.InvalidOperation_EnumOpCantHappen);
                return new SerializationEntry(objectName[_pos], objectData[_pos], objectType[_pos]);
            }
        }

        public object Value
        {
            get
            {
                if (_current == false)
                    throw new InvalidOperationException(AssemblyResources.InvalidOperation_EnumOpCantHappen);
                return objectData[_pos];
            }
        }
    }
}
