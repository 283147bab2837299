using System.Runtime.Serialization;
using System.Text;

namespace DalteNo.TeamServerMessages.ApplicationActivity;

[DataContract]
public class ProtectionRuleSampleStackTraceElement
{
    private string _frameString = string.Empty;

    /// <summary>
    /// Starts with empty strings rather than null, so string checks in ToString never meet null
    /// from this constructor.
    /// </summary>
    public ProtectionRuleSampleStackTraceElement()
    {
        DeclaringClass = "";
        MethodName = "";
        Filename = "";
    }
    public ProtectionRuleSampleStackTraceElement(string declaringClass, string methodName, string filename, int lineNumber)
    {
        DeclaringClass = declaringClass;
        MethodName = methodName;
        Filename = filename;
        LineNumber = lineNumber;
    }

    /// <summary>
    /// Gets or sets the class declaring this stack frame
    /// </summary>
    [DataMember(Name = "declaringClass")]
    public string DeclaringClass { get; set; }

    /// <summary>
    /// Gets or sets the method name of this stack stack frame
    /// </summary>
    [DataMember(Name = "methodName")]
    public string MethodName { get; set; }

    /// <summary>
    /// Gets or sets the filename where this stack frame was located
    /// </summary>
    [DataMember(Name = "fileName")]
    public string Filename { get; set; }

    /// <summary>
    /// Gets or sets the line number where this stack frame is located.
    /// </summary>
    [DataMember(Name = "lineNumber")]
    public int LineNumber { get; set; }

    /// <inheritdoc/>
    public override string ToString()
    {
        // The formatted frame is cached on the first successful call. Setting properties
        // afterwards does not change what is returned.
        if (string.IsNullOrEmpty(_frameString))
        {
            // Without both class and method names nothing is cached and an empty string is
            // returned, so a later call can still build the frame once the names are set.
            if (!string.IsNullOrEmpty(DeclaringClass) && !string.IsNullOrEmpty(MethodName))
            {
                var frameBuilder = new StringBuilder();
                frameBuilder.AppendFormat("{0}.{1}", DeclaringClass, MethodName);
                if (!string.IsNullOrEmpty(Filename))
                {
                    frameBuilder.AppendFormat(" ({0}", Filename);
                    // A line number of zero or less is left out. An example is "Ns.Cls.Run
                    // (File.cs)", against "Ns.Cls.Run (File.cs: 42)" when it is positive.
                    if (LineNumber > 0)
                    {
                        frameBuilder.AppendFormat(": {0}", LineNumber);
                    }

                    frameBuilder.Append(')');
                }

                _frameString = frameBuilder.ToString();
            }
        }

        return _frameString;
    }
}
