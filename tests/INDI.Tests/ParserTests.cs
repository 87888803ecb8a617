/*
 * Tests the XML parser two ways: through a camera driver session, where a prolog, comments, CDATA
 * and character references must be read and echoed back, and directly through Parser.Parse on
 * malformed fragments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace INDI.Tests
{
    public class ParserTests
    {
        const string CAMERA = "ASCOM Simulator Camera";

        [Fact]
        public void EntitiesCdataCommentsAndPrologAreRead()
        {
            using (Session session = new Session("ASCOM.Simulator.Camera"))
            {
                session.Send("<?xml version='1.0' encoding='UTF-8'?>\n<!-- a comment -->\n");
                session.Send("<newTextVector device=\"" + CAMERA + "\" name='UPLOAD_SETTINGS'>"
                    + "<oneText name='UPLOAD_DIR'><![CDATA[<images> & more]]></oneText><!-- between -->"
                    + "<oneText name='UPLOAD_PREFIX'>&lt;&amp;&#65;&#x42;&quot;&apos;&gt;</oneText></newTextVector>\n");
                // The reply re-escapes what was read: the CDATA text comes back escaped, and &#65;
                // and &#x42; arrive as AB.
                session.Expect("name='UPLOAD_SETTINGS' state='Ok'", "'UPLOAD_DIR'>&lt;images&gt; &amp; more<", "'UPLOAD_PREFIX'>&lt;&amp;AB&quot;&apos;&gt;<");
            }
        }

        [Fact]
        public void UnknownEntitiesBadAttributesAndUnfinishedElementsAreErrors()
        {
            Channel channel = new Channel(new List<string>(), new StringWriter(), new StringReader(""));
            foreach (string xml in new[] { "<a>&nbsp;</a>", "<a b=c/>", "<a b 'c'/>", "<a><b>text</b>" })
            {
                Assert.ThrowsAny<Exception>(() => Parser.Parse(channel, new StringReader(xml)));
            }
            // Spaces around '=' and a self-closing child are accepted; an exception here would
            // fail the test.
            Parser.Parse(channel, new StringReader("<a b = 'c'><b/></a>"));
        }
    }
}
