// Stand-in of Firebase Analytics' Parameter: one named event value (string, long or double).
using System.Globalization;

namespace Firebase.Analytics
{
    public class Parameter
    {
        public string Name { get; }
        public object Value { get; }

        public Parameter(string parameterName, string parameterValue)
        {
            Name = parameterName;
            Value = parameterValue;
        }

        public Parameter(string parameterName, long parameterValue)
        {
            Name = parameterName;
            Value = parameterValue;
        }

        public Parameter(string parameterName, double parameterValue)
        {
            Name = parameterName;
            Value = parameterValue;
        }

        public override string ToString()
        {
            return Name + "=" + System.Convert.ToString(Value, CultureInfo.InvariantCulture);
        }
    }
}
