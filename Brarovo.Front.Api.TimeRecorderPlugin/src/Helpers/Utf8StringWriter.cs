/*
 * A StringWriter that reports UTF-8 without a BOM, so XML written through it declares utf-8.
 */
using System.IO;
using System.Text;

namespace Brarovo.Front.Api.TimeRecorderPlugin.Helpers
{
    public class Utf8StringWriter : StringWriter
    {
        public override Encoding Encoding => new UTF8Encoding(false);
    }
}
