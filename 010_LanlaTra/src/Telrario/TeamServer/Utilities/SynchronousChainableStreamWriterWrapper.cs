/*
 * Wraps a StreamWriter in methods that write synchronously and return the wrapper itself, so
 * output can be built as one chained expression. It never flushes or disposes the writer; the
 * caller keeps ownership of it.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Telrario.TeamServer.Utilities
{
    public class SynchronousChainableStreamWriterWrapper
    {
        private readonly StreamWriter _writer;

        public SynchronousChainableStreamWriterWrapper(StreamWriter writer)
        {
            this._writer = writer;
        }

        public SynchronousChainableStreamWriterWrapper Append(string str)
        {
            this._writer.Write(str);
            return this;
        }

        public SynchronousChainableStreamWriterWrapper Append(int i)
        {
            this._writer.Write(i);
            return this;
        }

        public SynchronousChainableStreamWriterWrapper Append(double d)
        {
            // Uses StreamWriter's number formatting, which follows the writer's format provider,
            // so the decimal separator can depend on culture.
            this._writer.Write(d);
            return this;
        }

        public SynchronousChainableStreamWriterWrapper AppendAndJoin(string delimiter, IEnumerable<string> strings)
        {
            // The delimiter is written before every item but the first: "," with a, b, c writes
            // a,b,c, and an empty sequence writes nothing.
            var isFirst = true;
            foreach (var s in strings)
            {
                if (!isFirst)
                {
                    this._writer.Write(delimiter);
                }

                this._writer.Write(s);
                isFirst = false;
            }

            return this;
        }

        public SynchronousChainableStreamWriterWrapper Append(byte[] obj)
        {
            // The bytes are decoded as UTF-8 into a string first, then re-encoded with the
            // writer's own encoding.
            this._writer.Write(Encoding.UTF8.GetString(obj));
            return this;
        }

        public SynchronousChainableStreamWriterWrapper AppendLine(string str)
        {
            this._writer.WriteLine(str);
            return this;
        }

        public SynchronousChainableStreamWriterWrapper AppendLine()
        {
            this._writer.WriteLine();
            return this;
        }
    }
}
