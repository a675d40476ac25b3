/*
 * StringWriter reporting UTF-8, so XmlWriter declarations written through it say UTF-8.
 */
using System.Text;
using System.IO;


public sealed class ExtentedStringWriter : StringWriter
{
    public override Encoding Encoding 
    { 
        get 
        { 
            return Encoding.UTF8; 
        } 
    }
}
