namespace GalveLor.WebConfig { using System;

/// <summary>
/// Defines the different ways an XPath attribute can specify that something is wrong (in terms of a rule being triggered)
/// </summary>
internal enum VerifyMode
{
    /// <summary>
    /// A given XML attribute should be left with its default value, which is by definition the attribute's value if it does not appear in the XML file at all.
    /// </summary>
    AttributeIsExactMatchForValue = 0,

    /// <summary>
    /// A given XML attribute should be explicitly set to something other than its default value. If the XML does not specify a set value, it is assumed to be the default and will not pass.
    /// </summary>
    AttributeIsAnythingExceptValue = 1,
}

}
