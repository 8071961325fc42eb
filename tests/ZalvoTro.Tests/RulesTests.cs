/*
 * Checks client rules that need no network: that Pb reads back what it writes, how it handles
 * fixed-width and cut-off fields, how message content becomes display text and preview, and the
 * Base64 and MD5 helpers.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace ZalvoTro.Tests
{
    // 不经网络的规则：protobuf 编解码、内容解析、预览文字
    public class RulesTests
    {
        [Fact]
        public void PbReadsBackWhatBuildWrites()
        {
            byte[] inner = Pb.Build(ms =>
            {
                Pb.WriteString(ms, 1, "消息");
                Pb.WriteInt(ms, 15, 1765843200123L);
            });
            byte[] outer = Pb.Build(ms =>
            {
                Pb.WriteInt(ms, 3, 300);
                Pb.WriteInt(ms, 4, -1);
                Pb.WriteBytes(ms, 2, inner);
                // Field 3 is written twice, and GetInt must return the later value, 7.
                Pb.WriteInt(ms, 3, 7);
            });

            List<PbField> fields = Pb.Parse(outer);
            Assert.Equal(7, Pb.GetInt(fields, 3));
            Assert.Equal(-1, Pb.GetInt(fields, 4));
            List<PbField> nested = Pb.Parse(Pb.GetBytes(fields, 2));
            Assert.Equal("消息", Pb.GetString(nested, 1));
            Assert.Equal(1765843200123L, Pb.GetInt(nested, 15));
            // A field that is absent reads back as an empty string, not null.
            Assert.Equal(string.Empty, Pb.GetString(nested, 9));
        }

        [Fact]
        public void PbReadsFixedFieldsAndStopsAtCutOffInput()
        {
            // field 1 fixed64 = 0x0102030405060708, field 2 fixed32 = 5, then field 3 cut short
            byte[] data = { 0x09, 8, 7, 6, 5, 4, 3, 2, 1, 0x15, 5, 0, 0, 0, 0x1A, 10, 1, 2 };
            List<PbField> fields = Pb.Parse(data);
            // Parsing stops at the cut-off field 3 and keeps the two complete fields before it;
            // GetBytes then gives null for the lost field.
            Assert.Equal(2, fields.Count);
            Assert.Equal(0x0102030405060708L, Pb.GetInt(fields, 1));
            Assert.Equal(5, Pb.GetInt(fields, 2));
            Assert.Null(Pb.GetBytes(fields, 3));
            Assert.Single(Pb.Parse(new byte[] { 0x08, 0x96, 0x01, 0x10, 0x80 }));
        }

        [Fact]
        public void ContentTextForTextAtAndPicture()
        {
            // Type 101 takes its text from "content" and type 106 from "text", and escaped quotes
            // must come out unescaped.
            Assert.Equal("你好 \"x\"", JsonHelp.TextFromContent(101, "{\"content\":\"你好 \\\"x\\\"\"}"));
            Assert.Equal("@小明 开会", JsonHelp.TextFromContent(106, "{\"text\":\"@小明 开会\",\"atUserList\":[\"u1\"]}"));
            // Content that is not JSON is returned as it is.
            Assert.Equal("plain text", JsonHelp.TextFromContent(101, "plain text"));
            string picture = JsonHelp.TextFromContent(102, "{\"sourcePicture\":{\"url\":\"x\"}}");
            // A picture yields no text, so Preview must give a fixed label for 102; for type 110
            // with no text it shows the raw content passed as the third argument.
            Assert.Equal(string.Empty, picture);
            Assert.Equal("[图片]", ContentText.Preview(102, picture, "{...}"));
            Assert.Equal("hi", ContentText.Preview(101, "hi", "{...}"));
            Assert.Equal("{...}", ContentText.Preview(110, string.Empty, "{...}"));
        }

        [Fact]
        public void DecodeBase64LetsPlainTextThrough()
        {
            Assert.Equal("{\"content\":\"hi\"}", ApiClient.DecodeBase64("eyJjb250ZW50IjoiaGkifQ=="));
            // Input that is not valid Base64 comes back unchanged.
            Assert.Equal("你好，世界", ApiClient.DecodeBase64("你好，世界"));
            Assert.Equal("e10adc3949ba59abbe56e057f20f883e", JsonHelp.Md5Hex("123456"));
        }
    }
}
