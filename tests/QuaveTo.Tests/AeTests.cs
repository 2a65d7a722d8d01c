/*
 * Tests the plug-in's alarm-and-event server inside a DaHost, which supplies the sample sites and
 * records the items the plug-in creates. Each test starts its own host and builds event areas and
 * sources under the static root area. Sources are tied to DA items through host.Handle, so they
 * can only be built after Start. The tests cover the server list kept in AppPlugin.AEServers,
 * attribute values read from a source's item, translation of conditions to item ids with their
 * error codes, and the calls the server leaves unimplemented.
 */
using System;
using System.Linq;
using QuaveTo;
using Xunit;

namespace QuaveTo.Tests
{
    public class AeTests
    {
        /// <summary>
        /// The HRESULT for an invalid argument, held as an int.
        /// </summary>
        private const int InvalidArgument = -2147024809;

        [Fact]
        public void ServersAreCreatedRegisteredListedAndRemoved()
        {
            using (DaHost host = new DaHost())
            {
                host.Start();
                Assert.Equal("Root", AlarmEventServer.RootEventArea.Name);
                AlarmEventServer first = AlarmEventServer.Create();
                AlarmEventServer second = AlarmEventServer.Create();
                // Created servers appear in the list only once added to AEServers, and in that
                // order.
                AppPlugin.AEServers.Add(first);
                AppPlugin.AEServers.Add(second);
                Assert.Equal(new[] { first, second }, AlarmEventServer.GetAllServerInstances());
                // Each subscription is given the server's Subscriptions collection. Remove empties
                // that collection and takes the server out of the list.
                new EventSubscription(first.Subscriptions);
                new EventSubscription(first.Subscriptions);
                first.Remove();
                Assert.Empty(first.Subscriptions);
                Assert.Equal(new[] { second }, AlarmEventServer.GetAllServerInstances());
                second.Remove();
                Assert.Empty(AlarmEventServer.GetAllServerInstances());
            }
        }

        [Fact]
        public void AttributeValuesComeFromTheSourcesItem()
        {
            using (DaHost host = new DaHost())
            {
                host.Start();
                EventArea area = new EventArea("Sul", AlarmEventServer.RootEventArea);
                // The Cello6 items come after the null slots of the skipped strategy-17 channel.
                EventSource signal = new EventSource(area, "Vazao", AlarmEventServer.CatValueChange, host.Handle("0303.P001 (Vazao)"));
                EventSource device = new EventSource(area, "Filtro", AlarmEventServer.CatDeviceFailure, host.Handle("0303.ParPAH001 (Vazao)"));
                EventSource nowhere = new EventSource(area, "Nowhere", AlarmEventServer.CatDeviceFailure, -1);
                // The value-change source gets one value, 55.0, from its item. The device source
                // also gets its site, 0303, as a second value.
                Assert.Equal(new object[] { 55.0 }, AlarmEventServer.GetAttributeValues(signal));
                Assert.Equal(new object[] { 800.0, "0303" }, AlarmEventServer.GetAttributeValues(device));
                // A source with item handle -1 still gives two values: null and 'not defined'.
                Assert.Equal(new object[] { null, "not defined" }, AlarmEventServer.GetAttributeValues(nowhere));
                // A null source, and a system-message source, give null rather than an empty
                // array.
                Assert.Null(AlarmEventServer.GetAttributeValues(null));
                Assert.Null(AlarmEventServer.GetAttributeValues(new EventSource(area, "Plain", AlarmEventServer.CatSystemMessage, 1)));
            }
        }

        [Fact]
        public void TranslateToItemIDsGivesTheCvItemAndItsErrorCodes()
        {
            using (DaHost host = new DaHost())
            {
                host.Start();
                EventArea area = new EventArea("Leste", AlarmEventServer.RootEventArea);
                // Two sources on the same item that differ only in category.
                new EventSource(area, "Nivel", AlarmEventServer.CatLevel, host.Handle("0303.P001 (Vazao)"));
                new EventSource(area, "Sinal", AlarmEventServer.CatValueChange, host.Handle("0303.P001 (Vazao)"));
                AlarmEventServer server = AlarmEventServer.Create();
                string[] ids, nodes;
                Guid[] clsids;
                // Success returns 0 with the source's item name and the DA server's class id. The
                // later calls change the source, category, condition, subcondition or attribute
                // list.
                Assert.Equal(0, server.TranslateToItemIDs("Leste.Nivel", 21, "PVLEVEL", "HI", new[] { 4 }, out ids, out nodes, out clsids));
                Assert.Equal(new[] { "0303.P001 (Vazao)" }, ids);
                Assert.Equal(new Guid(GenericServer.DAServerDef.ClsidServer), clsids.Single());
                Assert.Equal(InvalidArgument, server.TranslateToItemIDs("Leste.Unknown", 21, "PVLEVEL", null, new[] { 4 }, out ids, out nodes, out clsids));
                Assert.Equal(InvalidArgument, server.TranslateToItemIDs("Leste.Nivel", 99, "PVLEVEL", null, new[] { 4 }, out ids, out nodes, out clsids));
                // The value-change source with category 4 fails with a code other than the
                // invalid-argument one.
                Assert.Equal(-1073479162, server.TranslateToItemIDs("Leste.Sinal", 4, "PVLEVEL", null, new[] { 4 }, out ids, out nodes, out clsids));
                Assert.Equal(InvalidArgument, server.TranslateToItemIDs("Leste.Nivel", 21, "DV_HI", null, new[] { 4 }, out ids, out nodes, out clsids));
                Assert.Equal(InvalidArgument, server.TranslateToItemIDs("Leste.Nivel", 21, "PVLEVEL", "DV_HI", new[] { 4 }, out ids, out nodes, out clsids));
                Assert.Equal(InvalidArgument, server.TranslateToItemIDs("Leste.Nivel", 21, "PVLEVEL", null, new[] { 13 }, out ids, out nodes, out clsids));
            }
        }

        [Fact]
        public void FiltersAndTheBaseDefaults()
        {
            using (DaHost host = new DaHost())
            {
                host.Start();
                AlarmEventServer server = AlarmEventServer.Create();
                int mask, count;
                Assert.Equal(NSGlobals.S_OK, server.QueryAvailableFilters(out mask));
                // The mask 0x1F has the five low filter bits set.
                Assert.Equal(0x1F, mask);
                int[] categories;
                string[] descriptions;
                // Categories and subscriptions are not implemented, and their out arrays and
                // objects stay null.
                Assert.Equal(NSGlobals.E_NOT_IMPL, server.QueryEventCategories(7, out count, out categories, out descriptions));
                Assert.Null(categories);
                EventSubscription subscription;
                int bufferTime, maxSize;
                Assert.Equal(NSGlobals.E_NOT_IMPL, server.CreateEventSubscription(true, 0, 0, 1, out bufferTime, out maxSize, out subscription));
                Assert.Null(subscription);
                AEConditionState state;
                Assert.Equal(NSGlobals.E_NOT_IMPL, server.GetConditionState("Leste.Nivel", "PVLEVEL", new int[0], out state));
            }
        }
    }
}
