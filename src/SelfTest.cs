/*
 * Supplies an in-memory HTTP handler for self-tests. Each request is counted and can be made to
 * throw a preset IOException or to return one corrupt byte. Otherwise it returns the stored blob
 * named by the last URL segment, and it honours a single open-ended byte range with a 206 reply.
 */
using System.Net;
using System.Net.Http.Headers;

namespace DraleNo;

internal static class SelfTest
{
    private static void Assert(bool value, string text) { if (!value) throw new Exception(text); }

    private sealed class FakeServer : HttpMessageHandler
    {
        public int Requests;
        public bool Corrupt;
        public IOException? ReadFailure;
        public long? LastRange;
        public Dictionary<string, byte[]> Blobs = new();
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Requests++;
            if (ReadFailure != null) throw ReadFailure;
            string name = request.RequestUri!.Segments[^1];
            // Only the start of one range is read. Single throws if there are several ranges, and
            // a range without a start gives null and a full 200 reply.
            LastRange = request.Headers.Range?.Ranges.Single().From;
            // An unknown blob name throws KeyNotFoundException, and a corrupt reply ignores any
            // range.
            byte[] body = Corrupt ? [0xff] : Blobs[name];
            if (LastRange is long offset && !Corrupt)
            {
                var response = new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = new ByteArrayContent(body[(int)offset..]) };
                response.Content.Headers.ContentRange = new ContentRangeHeaderValue(offset, body.LongLength - 1, body.LongLength);
                return Task.FromResult(response);
            }
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
        }
    }
}
