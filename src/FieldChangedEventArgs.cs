/*
 * Event data carrying two integers, a field and its value, set once in the constructor and exposed
 * only through getters.
 */
using System;

namespace UniTerm
{
    public class FieldChangedEventArgs : EventArgs
    {
        private int _field;
        private int _value;
        public int Field
        {
            get { return _field; }
        }
        public int Value
        {
            get { return _value; }
        }
        public FieldChangedEventArgs(int field,int value)
            : base()
        {
            _field = field;
            _value = value;
        }
    }
}
