using System;

namespace Sage.Data.Pervasive
{
    public sealed class SQLParameter
    {
        private string _name = null;
        private Type _type = typeof(object);
        private int _size = 0;

        // Should NEVER be used in invalid state
        public string Name
        {

            set
            {
                _name = value;
            }

            get
            {
                // sql property names start with '@', which is replaced with '__param'
                return _name;
            }
        }

        // Should NEVER be used in invalid state
        public string SplatName
        {
            get
            {
                // Turns the '__param' placeholder back into the sql '@'
                return _name.Replace("__param", "@");
            }
        }

        // Should be set to default of object
        public Type DataType
        {
            set
            {
                _type = value;
            }

            get
            {
                return _type;
            }
        }

        // Default = 0, meaning not used
        public int Size
        {
            set
            {
                _size = value;
            }

            get
            {
                return _size;
            }
        }

        //
        // Initialize this SQL param based on whether it's a close enough
        // analog to a sql param
        //
        public bool Initialize(string rawParameter)
        {
            bool valid = true;
            rawParameter = rawParameter.Trim();

            // The split is on single spaces, so "@id  Int32" with two spaces gives three parts and
            // is rejected. There must be exactly two parts.
            string[] splitparams = rawParameter.Split(' ');

            //
            // Should only have 2 parameters per item, ie @param int
            //
            if (splitparams.Length != 2)
            {
                valid = false;
            }
            else if (splitparams[0].Substring(0, 1) != "@")
            {
                valid = false;
            }
            else
            {
                //
                // Strip off the @, convert to C#/.NET form
                //
                _name = splitparams[0].Replace("@", "__param");

                //
                // Strip off any optional size to get full text size of data type
                //
                string[] individualparams = splitparams[1].Split('(');
                string typestring = individualparams[0];

                // An unknown type throws instead of returning false. Callers therefore see two
                // failure modes: false for a bad shape, and an exception for a bad type.
                _type = GetType(typestring);
                if (_type == null)
                {
                    // Throw an exception here if the type is invalid.
                    throw new xSQLParserException(string.Format("Unknown or unsupported type: {0} for parameter: {1}.", typestring, _name));
                }

                //
                // Chew off optional size if it's around, that is always the second portion
                //
                if (individualparams.Length == 2)
                {
                    string sizestring = individualparams[1];
                    sizestring = sizestring.Replace(")", "");
                    //
                    // Convert string to integer
                    _size = (int)Convert.ChangeType(sizestring, typeof(int));
                }
            }

            return valid;
        }

        /// <summary>
        /// Get type from a simple type string.  Detects the '.NET object convention.
        /// </summary>
        /// <param name="typestring"></param>
        /// <returns></returns>
        private Type GetType(string typestring)
        {
            Type newtype;

            //
            // First detect whether this isa a .net convention or possibly an SQL convention
            // Currently do not support converting SQL types.
            //

            if (typestring.Length > "System.".Length && typestring.Substring(0, "System.".Length) == "System.")
            {
                newtype = Type.GetType(typestring);
            }
            else
            {
                newtype = Type.GetType("System." + typestring);
            }

            return newtype;
        }
    }
}
