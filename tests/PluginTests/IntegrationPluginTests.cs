/*
 * Checks the integration plug-in's calls that need no server. Each test calls one method with
 * empty parameters, then reads back what the Recorder heard on AddProperty, AddBinaryProperty and
 * SetError, grouped by row index.
 */
using System.Linq;
using Xunit;

namespace PluginTests
{
    public class IntegrationPluginTests
    {
        readonly Recorder host = new Recorder();

        [Fact]
        public void GetIconSendsOnePngOfTwentyBySixteen()
        {
            host.Plugin.GetIcon("{}");

            Assert.Empty(host.Errors);
            var (index, data, size) = Assert.Single(host.Binaries);
            Assert.Equal(0, index);
            Assert.Equal((uint)data.Length, size);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, data.Take(4));
            // The IHDR chunk holds the width and the height as big-endian integers.
            Assert.Equal(20, (data[18] << 8) | data[19]);
            // Only the low two bytes of each four-byte field are read. The width sits at offsets
            // 16 to 19 and the height at 20 to 23, so this holds for sizes below 65536.
            Assert.Equal(16, (data[22] << 8) | data[23]);
        }

        [Fact]
        public void GetFieldsListsTheFixedRowsThenOneRowPerItemProperty()
        {
            host.Plugin.GetFields("{}");

            // "id" comes twice: three fixed rows, shown as ID, Name and Notes, precede eleven
            // item-property rows. The index check confirms one row per id, numbered 0 to 13.
            Assert.Equal(new[] { "id", "name", "description", "id", "documentKey", "globalId", "createdDate", "modifiedDate",
                "createdBy", "modifiedBy", "name", "description", "priority", "parent" }, host.Values("id"));
            Assert.Equal(new[] { "ID", "Name", "Notes" }, host.Values("name").Take(3));
            Assert.Equal(Enumerable.Range(0, 14), host.Properties.Where(p => p.id == "id").Select(p => p.index));
        }

        [Fact]
        public void GetDefaultFieldMappingMapsNameAndNotesAndTagsTheRest()
        {
            host.Plugin.GetDefaultFieldMapping("{}");

            Assert.Equal("Name", host.Row(0)["internalField"]);
            Assert.Equal("name", host.Row(0)["externalField"]);
            Assert.Equal("Notes", host.Row(1)["internalField"]);
            Assert.Equal("description", host.Row(1)["externalField"]);
            // After the two mapped rows, each item property is mapped to a tagged value of the
            // same name.
            var tagged = host.Values("externalField").Skip(2).ToList();
            Assert.Equal(new[] { "id", "documentKey", "globalId", "itemType", "createdDate", "modifiedDate", "createdBy",
                "modifiedBy", "priority", "parent", "type" }, tagged);
            Assert.Equal(tagged, host.Values("taggedValue"));
            Assert.All(host.Values("internalField").Skip(2), value => Assert.Equal("Tagged Value", value));
        }
    }
}
