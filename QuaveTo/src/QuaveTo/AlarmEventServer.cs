/*
 * Defines the Alarm and Event server base class that the host calls for client requests about
 * events, categories, conditions and subscriptions. Static fields hold a fixed catalogue of
 * attribute, sub-condition, condition and category definitions. They also hold the root event area
 * and reflection handles, which InitStaticDefs fills by loading QuaveToAEbase.dll from the host
 * executable's directory. Create then builds an instance through that assembly's
 * CreateEventServer, or falls back to this class's own constructor, which builds the static
 * Conditions list once from the configured event sources. Most public methods log, hand the call
 * to a virtual on* hook, and log and rethrow any exception; every base hook that returns a status
 * gives E_NOT_IMPL, so a derived server supplies the behaviour. The internal Send* and
 * HandleConditionStateChange methods push events out to this instance's subscriptions and to the
 * shared conditions.
 */
using System;
using System.Collections;
using System.Reflection;
using Tellano.PmacOPC;

namespace QuaveTo
{
	public class AlarmEventServer
	{
		/// <summary>
		/// Shared counter for the IdCookie given to each created condition. It is pre-incremented
		/// in the constructor, so the first condition gets 1. It is static and only advances while
		/// the Conditions list is first built.
		/// </summary>
		public static int CallbackCookie = 0;
		
		/// <summary>
		/// Attribute definitions with IDs 1 to 18. GetAttributeValues and TranslateToItemIDs switch
		/// on these same numeric IDs, so a renumbered ID must also be changed in both switches.
		/// </summary>
		public static EventAttributeDef AttrAREAS = new EventAttributeDef(1, "AREAS", typeof(string[]));
		public static EventAttributeDef AttrACK_COMMENT = new EventAttributeDef(2, "ACK COMMENT", typeof(string));
		public static EventAttributeDef AttrCOMMENT = new EventAttributeDef(3, "COMMENT", typeof(string));
		public static EventAttributeDef AttrCV = new EventAttributeDef(4, "CV", typeof(object));
		public static EventAttributeDef AttrNORMAL_STATE = new EventAttributeDef(5, "NORMAL STATE", typeof(object));
		public static EventAttributeDef AttrPREV_VALUE = new EventAttributeDef(6, "PREV VALUE", typeof(object));
		public static EventAttributeDef AttrNEW_VALUE = new EventAttributeDef(7, "NEW VALUE", typeof(object));
		public static EventAttributeDef AttrNEXT_LIM = new EventAttributeDef(8, "NEXT LIM", typeof(object));
		public static EventAttributeDef AttrPREV_LIM = new EventAttributeDef(9, "PREV LIM", typeof(object));
		public static EventAttributeDef AttrDEADBAND = new EventAttributeDef(10, "DEADBAND", typeof(object));
		public static EventAttributeDef AttrLIMIT_EXCEEDED = new EventAttributeDef(11, "LIMIT EXCEEDED", typeof(bool));
		public static EventAttributeDef AttrLIMIT_VALUE_EXCEEDED = new EventAttributeDef(12, "LIMIT VALUE EXCEEDED", typeof(bool));
		public static EventAttributeDef AttrDEVICE_NAME = new EventAttributeDef(13, "DEVICE NAME", typeof(string));
		public static EventAttributeDef AttrLOOP_DESC = new EventAttributeDef(14, "LOOP DESC", typeof(string));
		public static EventAttributeDef AttrBATCHID = new EventAttributeDef(15, "BATCHID", typeof(string));
		public static EventAttributeDef AttrHELPFILE = new EventAttributeDef(16, "HELPFILE", typeof(string));
		public static EventAttributeDef AttrNAME_OF_PARAMETER = new EventAttributeDef(17, "NAME OF PARAMETER", typeof(string));
		public static EventAttributeDef AttrERROR_CODE_STRING = new EventAttributeDef(18, "ERROR CODE/STRING", typeof(string));

		/// <summary>
		/// Sub-condition definitions built from a name. CondPVLEVEL and CondSPLEVEL below group
		/// some of them, and TranslateToItemIDs matches a client's sub-condition name against a
		/// condition's SubConditions by Name.
		/// </summary>
		public static SubConditionDef SubCondLO_LO = new SubConditionDef("LO_LO");
		public static SubConditionDef SubCondLO = new SubConditionDef("LO");
		public static SubConditionDef SubCondHI = new SubConditionDef("HI");
		public static SubConditionDef SubCondHI_HI = new SubConditionDef("HI_HI");
		public static SubConditionDef SubCondDV_LO = new SubConditionDef("DV_LO");
		public static SubConditionDef SubCondDV_HI = new SubConditionDef("DV_HI");
		public static SubConditionDef SubCondCFN = new SubConditionDef("CFN");
		public static SubConditionDef SubCondTRIP = new SubConditionDef("TRIP");
		public static SubConditionDef SubCondCOS = new SubConditionDef("COS");
		public static SubConditionDef SubCondSTATISTICAL = new SubConditionDef("STATISTICAL");
		public static SubConditionDef SubCondSYSTEM_FAILURE = new SubConditionDef("SYSTEM_FAILURE");

		/// <summary>
		/// Condition definitions; these eleven are built without a sub-condition list. The
		/// instances are shared by reference, and HandleConditionStateChange depends on that when
		/// it compares ec.Def with the active ConditionDef.
		/// </summary>
		public static ConditionDef CondLO_LO = new ConditionDef("LO_LO", 1);
		public static ConditionDef CondLO = new ConditionDef("LO", 1);
		public static ConditionDef CondHI = new ConditionDef("HI", 1);
		public static ConditionDef CondHI_HI = new ConditionDef("HI_HI", 1);
		public static ConditionDef CondDV_LO = new ConditionDef("DV_LO", 2);
		public static ConditionDef CondDV_HI = new ConditionDef("DV_HI", 2);
		public static ConditionDef CondCFN = new ConditionDef("CFN", 3);
		public static ConditionDef CondTRIP = new ConditionDef("TRIP", 3);
		public static ConditionDef CondCOS = new ConditionDef("COS", 3);
		public static ConditionDef CondSTATISTICAL = new ConditionDef("STATISTICAL", 5);
		public static ConditionDef CondSYSTEM_FAILURE = new ConditionDef("SYSTEM_FAILURE", 5);
		/// <summary>
		/// PVLEVEL carries four level sub-conditions, while SPLEVEL carries only LO and HI. A
		/// sub-condition name that is not on a condition's list is rejected by TranslateToItemIDs.
		/// </summary>
		public static ConditionDef CondPVLEVEL = new ConditionDef("PVLEVEL", 21, new SubConditionDef[] { SubCondLO_LO, SubCondLO, SubCondHI, SubCondHI_HI });
		public static ConditionDef CondSPLEVEL = new ConditionDef("SPLEVEL", 22, new SubConditionDef[] { SubCondLO, SubCondHI });
		/// <summary>
		/// Category IDs are grouped by event type: 1 to 4 are simple, 11 to 13 are tracking and 21
		/// to 25 are condition categories. The attribute array passed here is the list that
		/// attribute queries walk for the category.
		/// </summary>
		public static EventCategoryDef CatDeviceFailure = new EventCategoryDef(1, "Device Failure", EventType.SimpleEvent, new EventAttributeDef[] { AttrCV, AttrDEVICE_NAME });
		public static EventCategoryDef CatBatchStatus = new EventCategoryDef(2, "Batch Status", EventType.SimpleEvent, new EventAttributeDef[] { AttrCOMMENT });
		public static EventCategoryDef CatSystemMessage = new EventCategoryDef(3, "System Message", EventType.SimpleEvent);
		public static EventCategoryDef CatValueChange = new EventCategoryDef(4, "Signal Change", EventType.SimpleEvent, new EventAttributeDef[] { AttrCV });
		public static EventCategoryDef CatOperatorChange = new EventCategoryDef(11, "Operator Process Change", EventType.TrackingEvent);
		public static EventCategoryDef CatSystemConfig = new EventCategoryDef(12, "System Configuration", EventType.TrackingEvent);
		public static EventCategoryDef CatAdvancedCtrl = new EventCategoryDef(13, "Advanced Control", EventType.TrackingEvent);
		/// <summary>
		/// Level lists the two grouped conditions first and then the four plain level conditions.
		/// TranslateToItemIDs checks a condition name against the source's own Conditions and not
		/// against this list.
		/// </summary>
		public static EventCategoryDef CatLevel = new EventCategoryDef(21, "Level", EventType.ConditionEvent, new ConditionDef[] { CondPVLEVEL, CondSPLEVEL, CondLO_LO, CondLO, CondHI, CondHI_HI }, new EventAttributeDef[] { AttrCV });
		public static EventCategoryDef CatDeviation = new EventCategoryDef(22, "Deviation", EventType.ConditionEvent, new ConditionDef[] { CondDV_LO, CondDV_HI }, new EventAttributeDef[] { AttrCV });
		public static EventCategoryDef CatDiscrete = new EventCategoryDef(23, "Discrete", EventType.ConditionEvent, new ConditionDef[] { CondCFN, CondTRIP }, new EventAttributeDef[] { AttrCV });
		public static EventCategoryDef CatStatistical = new EventCategoryDef(24, "Statistical", EventType.ConditionEvent, new ConditionDef[] { CondSTATISTICAL }, new EventAttributeDef[] { AttrCV });
		public static EventCategoryDef CatSystemFailure = new EventCategoryDef(25, "System Failure", EventType.ConditionEvent, new ConditionDef[] { CondSYSTEM_FAILURE }, new EventAttributeDef[] { AttrCV });

		/// <summary>
		/// Lookup table for category IDs, searched linearly by GetCategoryDefinition and
		/// TranslateToItemIDs. All twelve IDs are distinct, so the first match and the last match
		/// are the same entry.
		/// </summary>
		public static EventCategoryDef[] EventCategories = new EventCategoryDef[] {
																					  CatDeviceFailure, CatBatchStatus, CatSystemMessage, CatValueChange,
																					  CatOperatorChange, CatSystemConfig, CatAdvancedCtrl,
																					  CatLevel, CatDeviation, CatDiscrete, CatStatistical, CatSystemFailure
																				  };

		/// <summary>
		/// Root of the area tree. InitStaticDefs creates it through the loaded assembly's
		/// QuaveTo.Area.CreateArea or, on failure, as a plain EventArea. TranslateToItemIDs
		/// resolves source names through it, so InitStaticDefs must run first.
		/// </summary>
		public static EventArea RootEventArea;

		/// <summary>
		/// Set from the sepChar argument of InitStaticDefs.
		/// </summary>
		public static char AreaTreeSeperatorChar;

		/// <summary>
		/// UTC time taken when InitStaticDefs runs.
		/// </summary>
		public static DateTime StartTime;

		//Hier een gedefineerde lijst van te vervullen condities.
		public static ArrayList Conditions;

		/// <summary>
		/// Per-instance subscription list. The Send* methods deliver to each entry, and Remove
		/// empties the list before the server leaves AppPlugin.AEServers.
		/// </summary>
		public SubscriptionList Subscriptions;

		/// <summary>
		/// CreateEventServer method found in the loaded assembly. While it is null, Create uses
		/// this class's own constructor.
		/// </summary>
		private static MethodInfo miCreateServer = null;
		private static AppPlugin DAPlugin;
		/// <summary>
		/// Assembly loaded by InitStaticDefs. It is also passed as the target object to the
		/// reflective Invoke calls.
		/// </summary>
		private static Assembly aeImpl;

		public AlarmEventServer()
		{
			PmacConnection.LogWriter.LogInfo("AlarmEventServer()");
			try
			{
				this.Subscriptions = new SubscriptionList();

				//Initialise event conditions
				if (Conditions == null)
				{
					// Conditions is static, so only the first instance constructed builds it and
					// later instances reuse the list. The list is assigned before the scan, so a
					// later instance does not rebuild it even if this scan throws part-way.
					Conditions = new ArrayList();
					// Only items whose AESource is a condition event with a non-null Conditions
					// array contribute. Each ConditionDef of such a source gets its own
					// EventCondition, so a source with two conditions yields two entries, with
					// cookies such as 1 and 2.
					foreach (ConfigBuilder.ItemData itemData in AppPlugin.PmacEventSource.Items)
						if (itemData != null && null != itemData.AESource)
							if (itemData.AESource.EType == EventType.ConditionEvent)
								if (itemData.AESource.Conditions != null)
									foreach (ConditionDef cdef in itemData.AESource.Conditions)
									{
										// onCreateEventCondition is virtual and is called from the
										// constructor. An override therefore runs before the
										// derived class's constructor body and cannot rely on
										// fields that body sets. The base version returns null, so
										// without an override nothing is added and Conditions
										// stays empty but non-null.
										EventCondition ec =	onCreateEventCondition(cdef, itemData.AESource, ++CallbackCookie);
										if (ec != null)
										{
											// Def and Source are set here so that
											// HandleConditionStateChange can find this condition by
											// comparing references with the ConditionDef and the
											// source that raises it.
											ec.Def = cdef;
											ec.Source = itemData.AESource;
											Conditions.Add(ec);
										}
									}
				}
			}
			catch (Exception ex)
			{
				// The exception is rethrown, so a failing construction reaches Create, which logs
				// it again and returns null.
				PmacConnection.LogWriter.LogException("AlarmEventServer()", ex);
				throw;
			}
		}

		//
		// Een new() werkt niet, hij wordt opgenomen in de host app.
		// Dit is dus de officiële constructor
		//
		public static AlarmEventServer Create()
		{
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.Create");
			try
			{
				// InitStaticDefs sets miCreateServer only after every reflective lookup has
				// succeeded. In that case the instance comes from the helper assembly, and
				// otherwise from this class's constructor.
				if (miCreateServer != null)
				{
					object res = miCreateServer.Invoke(aeImpl, null);
					// The 'as' cast yields null if the invoked method returns something that is
					// not an AlarmEventServer. Callers must therefore handle null both here and
					// after a caught exception.
					return res as AlarmEventServer;
				}
				else
					return new AlarmEventServer();
			}
			catch (Exception ex)
			{
				PmacConnection.LogWriter.LogException("AlarmEventServer.Create", ex);
				return null;
			}
		}

		//
		// Geeft de aanwezige objecten terug
		//
		public static AlarmEventServer[] GetAllServerInstances()
		{
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.GetAllServerInstances");
			try
			{
				// Returns whatever the plugin's AEServers collection holds; Remove takes this
				// instance out of it again.
				return AppPlugin.AEServers.GetAll();
			}
			catch (Exception ex)
			{
				PmacConnection.LogWriter.LogException("AlarmEventServer.GetAllServerInstances", ex);
				throw;
			}
		}

		//
		// Geeft de attributen van een source object weer.
		//
		public static object[] GetAttributeValues(EventSource es)
		{
			try
			{
				// A null source, or a category without an attribute list, yields null rather than
				// an empty array. A null Category throws instead, and the catch below logs and
				// rethrows that exception.
				if (es == null || es.Category.Attr == null)
					return null;

				// The result has one slot per category attribute, in the category's order, and
				// slots whose ID has no setting case stay null. Example: for Device Failure (CV,
				// DEVICE NAME) the result is {matching item's Value, its device ID as text or "not
				// defined"}.
				object[] attrs = new object[es.Category.Attr.Length];
				for (int i=0; i<attrs.Length; ++i)
				{
					// Only COMMENT, CV and DEVICE NAME produce a value; every other ID leaves its
					// slot null.
					switch (es.Category.Attr[i].ID)
					{
						case 1 : //"AREAS"
							break;
						case 2 : //"ACK COMMENT"
							break;
						case 3 : //"COMMENT"
							// COMMENT is always this fixed text, whatever the source.
							attrs[i] = "Fix Comment";
							break;
						case 4 : //"CV"
							try
							{
								// Zoek naar eventSource
								foreach (ConfigBuilder.ItemData itemData in AppPlugin.PmacEventSource.Items)
								{
									// A source is tied to a configured item by comparing the
									// item's handle with es.DAItemIndex. The first match supplies
									// the value and the scan stops; with no match the slot stays
									// null.
									if (itemData != null && itemData.handle == es.DAItemIndex)
									{
										attrs[i] = itemData.Value;
										break;
									}
								}
							}
							catch
							{
								// The index and array sizes are logged before the rethrow, and the
								// outer catch then logs the same exception a second time.
								PmacConnection.LogWriter.LogWarning("i:"+i.ToString()+" in "+attrs.Length.ToString()+" es.DAItemIndex:"+es.DAItemIndex.ToString()+" in "+AppPlugin.PmacEventSource.Items.Length.ToString());
								throw;
							}
							break;
						case 5 : //"NORMAL STATE"
							break;
						case 6 : //"PREV VALUE"
							break;
						case 7 : //"NEW VALUE"
							break;
						case 8 : //"NEXT LIM"
							break;
						case 9 : //"PREV LIM"
							break;
						case 10 : //"DEADBAND"
							break;
						case 11 : //"LIMIT EXCEEDED"
							break;
						case 12 : //"LIMIT VALUE EXCEEDED"
							break;
						case 13 : //"DEVICE NAME"
							// Default text kept when no item matches, or when the matching item
							// has no device ID.
							attrs[i] = "not defined";
							// Zoek naar eventSource
							foreach (ConfigBuilder.ItemData itemData in AppPlugin.PmacEventSource.Items)
							{
								if (itemData != null && itemData.handle == es.DAItemIndex)
								{
									// deviceID is used only when deviceIDSpecified is set, so an
									// unset ID reads as "not defined" rather than as the field's
									// default value.
									if (itemData.itemDefs.deviceIDSpecified)
									{
										// Get DeviceName of target device
										attrs[i] = itemData.itemDefs.deviceID.ToString();
									}
									break;
								}
							}
							break;
						case 14 : //"LOOP DESC"
							break;
						case 15 : //"BATCHID"
							break;
						case 16 : //"HELPFILE"
							break;
						case 17 : //"NAME OF PARAMETER"
							break;
						case 18 : //"ERROR CODE/STRING"
							break;
					}
				} //attributes
				return attrs;
			}
			catch (Exception ex)
			{
				PmacConnection.LogWriter.LogException("AlarmEventServer.GetAttributeValues", ex);
				throw;
			}
		}

		//Wordt aangeroepen door de constructor. Om de instanties te maken.
		//
		public virtual EventCondition onCreateEventCondition(ConditionDef cdef, EventSource source, int IdCookie)
		{
			// The base hook creates nothing. A derived server overrides it to build the
			// EventCondition for a ConditionDef, a source and a cookie; returning null drops that
			// condition from the constructor's list.
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.onCreateEventCondition");
			return null;
		}

		//
		//Wordt door de host aangeroepen als de laatste client zijn referentie verwijderd heeft.
		//
		public void Remove()
		{
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.Remove");
			try
			{
				// The lock is held while all subscriptions are removed. The loop always takes
				// index 0 and only ends when Count falls to zero, so it relies on each
				// EventSubscription.Remove taking its own entry out of Subscriptions.
				this.Subscriptions.Lock();
				while (this.Subscriptions.Count > 0)
				{
					EventSubscription ei = (EventSubscription) this.Subscriptions[0];
					ei.Remove();
				}
				this.Subscriptions.Unlock();	//unlock to remove last entry

				//Remove self from server list
				AppPlugin.AEServers.Remove(this);
			}
			catch (Exception ex)
			{
				PmacConnection.LogWriter.LogException("AlarmEventServer.Remove", ex);
				throw;
			}
		}

		//Wordt aangeroepen nadat een subscriptie verwijdert is.
		public virtual void onRemoveSubscription(EventSubscription es)
		{
			// The base version only logs. RemoveSubscription calls it so that a derived server can
			// clean up when a subscription goes away.
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.onRemoveSubscription");
			// Do nothing
			//No action required other than cleanup: this method is called in case the
			//server needs to perform some action at time when subscription is removed
			//(not mandatory, this method can be ignored)
		}

		//
		// Creëert een subscriptie voor deze server.
		//
		public int CreateEventSubscription(bool active, int bufferTime, int maxSize, int clientSubscription, out int revisedBufferTime,
			out int revisedMaxSize, out EventSubscription evs)
		{
			// Like most public entry points here, this wrapper logs, hands the call to its on*
			// hook and rethrows any exception after logging it, so errors are never swallowed at
			// this level.
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.CreateEventSubscription");
			try
			{
				return onCreateEventSubscription(active, bufferTime, maxSize, clientSubscription, out revisedBufferTime,
					out revisedMaxSize, out evs);
			}
			catch (Exception ex)
			{
				PmacConnection.LogWriter.LogException("AlarmEventServer.CreateEventSubscription", ex);
				throw;
			}
		}

		public virtual int onCreateEventSubscription(bool active, int bufferTime, int maxSize, int clientSubscription, out int revisedBufferTime,
			out int revisedMaxSize, out EventSubscription evs)
		{
			// The base hook zeroes the revised sizes, returns no subscription and reports
			// E_NOT_IMPL. A derived server must override it before any client can subscribe.
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.onCreateEventSubscription");
			// Do nothing
			revisedBufferTime = 0;
			revisedMaxSize = 0;
			evs = null;
			return NSGlobals.E_NOT_IMPL;
		}

		//
		// Creates a new area browser for this server instance.
		//
		public int CreateEventAreaBrowser(out EventAreaBrowser brw)
		{
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.CreateEventAreaBrowser");
			try
			{
				return onCreateEventAreaBrowser(out brw);
			}
			catch (Exception ex)
			{
				PmacConnection.LogWriter.LogException("AlarmEventServer.CreateEventAreaBrowser", ex);
				throw;
			}
		}

		public virtual int onCreateEventAreaBrowser(out EventAreaBrowser brw)
		{
			// The base hook returns no browser; area browsing works only through an override.
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.onCreateEventAreaBrowser");
			// Do nothing
			brw = null;
			return NSGlobals.E_NOT_IMPL;
		}

		public int QueryAvailableFilters(out int filterMask)
		{
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.QueryAvailableFilters");
			try
			{
				// Return fixed output
				//	OPCEvent.h
				//	typedef [v1_enum] enum tagOPCEVENTFILTER
				//	{
				//		OPC_FILTER_BY_EVENT         = 0x00000001,
				//		OPC_FILTER_BY_CATEGORY      = 0x00000002,
				//		OPC_FILTER_BY_SEVERITY      = 0x00000004,
				//		OPC_FILTER_BY_AREA          = 0x00000008,
				//		OPC_FILTER_BY_SOURCE        = 0x00000010
				//	} OPCEVENTFILTER;
				filterMask = 0x1F;
				// 0x1F is 1|2|4|8|16, every one of the five filter bits listed above. The server
				// therefore reports filtering by event, category, severity, area and source,
				// whatever the derived class supports.
				return NSGlobals.S_OK;
			}
			catch (Exception ex)
			{
				PmacConnection.LogWriter.LogException("AlarmEventServer.QueryAvailableFilters", ex);
				throw;
			}
		}

		public int QueryEventCategories(int eventType, out int count, out int[] eventCategories, out string[] eventCategoryDescs)
		{
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.QueryEventCategories");
			try
			{
				return onQueryEventCategories(eventType, out count, out eventCategories, out eventCategoryDescs);
			}
			catch (Exception ex)
			{
				PmacConnection.LogWriter.LogException("AlarmEventServer.QueryEventCategories", ex);
				throw;
			}
		}

		public virtual int onQueryEventCategories(int eventType, out int count, out int[] eventCategories, out string[] eventCategoryDescs)
		{
			// The base hook reports no categories, even though the static EventCategories table
			// exists; an override is expected to answer from it.
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.onQueryEventCategories");
			// Do nothing
			count = 0;
			eventCategories = null;
			eventCategoryDescs = null;
			return NSGlobals.E_NOT_IMPL;
		}

		public int QueryEventAttributes(int eventCategory, out int count, out int[] attrIDs, out string[] attrDescs, out Type[] attrTypes)
		{
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.QueryEventAttributes");
			try
			{
				return onQueryEventAttributes(eventCategory, out count, out attrIDs, out attrDescs, out attrTypes);
			}
			catch (Exception ex)
			{
				PmacConnection.LogWriter.LogException("AlarmEventServer.QueryEventAttributes", ex);
				throw;
			}
		}

		public virtual int onQueryEventAttributes(int eventCategory, out int count, out int[] attrIDs, out string[] attrDescs, out Type[] attrTypes)
		{
			// The base hook returns null arrays and a zero count for every category.
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.onQueryEventAttributes");
			// Do nothing
			count = 0;
			attrIDs = null;
			attrDescs = null;
			attrTypes = null;
			return NSGlobals.E_NOT_IMPL;
		}

		public int TranslateToItemIDs(string source, int eventCategory, string conditionName,
			string subconditionName, int[] assocAttrIDs,
			out string[] attrItemIDs, out string[] nodeNames, out Guid[] CLSIDs)
		{
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.TranslateToItemIDs");
			try
			{
				// The output arrays are allocated before any check, with one entry per requested
				// attribute. A null assocAttrIDs therefore throws here, and an early error return
				// still hands back arrays of that length with unfilled entries.
				attrItemIDs = new string[assocAttrIDs.Length];
				nodeNames = new string[assocAttrIDs.Length];
				CLSIDs = new Guid[assocAttrIDs.Length];

				// The source name is resolved through the root area, which InitStaticDefs must
				// already have created.
				EventSource es = RootEventArea.FindSource(source);
				if (es == null)
					return -2147024809;	// E_INVALIDARG

				EventCategoryDef cat = null;
				// The category lookup keeps the last entry with a matching ID; with the distinct
				// IDs in EventCategories, that is the only one.
				foreach (EventCategoryDef e in EventCategories)
					if (e.ID == eventCategory)
						cat = e;
				if (cat == null)
					return -2147024809;	// E_INVALIDARG

				// A source without conditions is rejected with its own status code before the
				// condition name is looked at.
				if (es.Conditions.Length == 0)
					return -1073479162;	// 0xC0040206

				ConditionDef cond = null;
				// The condition name must match one of the source's own conditions by Name; a name
				// that is not on the source gives E_INVALIDARG.
				foreach (ConditionDef c in es.Conditions)
					if (c.Name == conditionName)
						cond = c;
				if (cond == null)
					return -2147024809;	// E_INVALIDARG

				SubConditionDef subcond = null;
				// The sub-condition is checked only for a non-empty name, so null or "" skips the
				// check. Example: if the source carries CondSPLEVEL, the name "HI" passes, but
				// "HI_HI" gives E_INVALIDARG because SPLEVEL lists only LO and HI.
				if (subconditionName != null && subconditionName != "")
				{
					foreach (SubConditionDef sc in cond.SubConditions)
						if (sc.Name == subconditionName)
							subcond = sc;
					if (subcond == null)
						return -2147024809;	// E_INVALIDARG
				}

				for (int i=0; i<assocAttrIDs.Length; ++i)
				{
					// Each ID must belong to the category, checked through GetAttributeDef. The
					// first unknown ID returns E_INVALIDARG and leaves the later entries unset.
					EventAttributeDef attr = cat.GetAttributeDef(assocAttrIDs[i]);
					if (attr == null)
						return -2147024809;	// E_INVALIDARG

					// Only CV maps to a data item. Every other ID keeps a null item ID, a null
					// node name and Guid.Empty.
					switch (assocAttrIDs[i])
					{
						case 1 : //"AREAS"
							break;
						case 2 : //"ACK COMMENT"
							break;
						case 3 : //"COMMENT"
							break;
						case 4 : //"CV"
							// Zoek naar eventSource
							foreach (ConfigBuilder.ItemData itemData in AppPlugin.PmacEventSource.Items)
							{
								// The scan does not break, so if several items share the handle,
								// the last one's name is used.
								if (itemData != null && itemData.handle == es.DAItemIndex)
								{
									attrItemIDs[i] = itemData.name;
									nodeNames[i] = null;
								}
							}
							// The CLSID is set even when no item matched, so a CV entry can carry
							// the server's CLSID together with a null item ID.
							CLSIDs[i] = new Guid(GenericServer.DAServerDef.ClsidServer);
							break;
						case 5 : //"NORMAL STATE"
							break;
						case 6 : //"PREV VALUE"
							break;
						case 7 : //"NEW VALUE"
							break;
						case 8 : //"NEXT LIM"
							break;
						case 9 : //"PREV LIM"
							break;
						case 10 : //"DEADBAND"
							break;
						case 11 : //"LIMIT EXCEEDED"
							break;
						case 12 : //"LIMIT VALUE EXCEEDED"
							break;
						case 13 : //"DEVICE NAME"
							break;
						case 14 : //"LOOP DESC"
							break;
						case 15 : //"BATCHID"
							break;
						case 16 : //"HELPFILE"
							break;
						case 17 : //"NAME OF PARAMETER"
							break;
						case 18 : //"ERROR CODE/STRING"
							break;
					}
				}

				return NSGlobals.S_OK;
			}
			catch (Exception ex)
			{
				PmacConnection.LogWriter.LogException("AlarmEventServer.TranslateToItemIDs", ex);
				throw;
			}
		}

		public int GetConditionState(string source, string conditionName,
			int[] attributeIDs, out AEConditionState conditionState)
		{
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.GetConditionState source:"+source);
			try
			{
				// Always reports not implemented with a null state. Unlike most methods, there is
				// no on* hook to override here.
				conditionState = null;
				return NSGlobals.E_NOT_IMPL;
			}
			catch (Exception ex)
			{
				PmacConnection.LogWriter.LogException("AlarmEventServer.GetConditionState", ex);
				throw;
			}
		}

		public int EnableConditionByArea(string[] areas)
		{
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.EnableConditionByArea");
			try
			{
				return onEnableConditionByArea(areas);
			}
			catch (Exception ex)
			{
				PmacConnection.LogWriter.LogException("AlarmEventServer.EnableConditionByArea", ex);
				throw;
			}
		}

		public virtual int onEnableConditionByArea(string[] areas)
		{
			// The base hook returns E_NOT_IMPL. The other Enable/Disable hooks below behave the
			// same way, and the forms ending in 2 add a per-item errors array that the base leaves
			// null.
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.onEnableConditionByArea");
			// Do nothing
			return NSGlobals.E_NOT_IMPL;
		}

		public int EnableConditionBySource(string[] sources)
		{
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.EnableConditionBySource");
			try
			{
				return onEnableConditionBySource(sources);
			}
			catch (Exception ex)
			{
				PmacConnection.LogWriter.LogException("AlarmEventServer.EnableConditionBySource", ex);
				throw;
			}
		}

		public virtual int onEnableConditionBySource(string[] sources)
		{
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.onEnableConditionBySource");
			// Do nothing
			return NSGlobals.E_NOT_IMPL;
		}

		public int DisableConditionByArea(string[] areas)
		{
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.DisableConditionByArea");
			try
			{
				return onDisableConditionByArea(areas);
			}
			catch (Exception ex)
			{
				PmacConnection.LogWriter.LogException("AlarmEventServer.DisableConditionByArea", ex);
				throw;
			}
		}

		public virtual int onDisableConditionByArea(string[] areas)
		{
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.onDisableConditionByArea");
			// Do nothing
			return NSGlobals.E_NOT_IMPL;
		}

		public int DisableConditionBySource(string[] sources)
		{
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.DisableConditionBySource");
			try
			{
				return onDisableConditionBySource(sources);
			}
			catch (Exception ex)
			{
				PmacConnection.LogWriter.LogException("AlarmEventServer.DisableConditionBySource", ex);
				throw;
			}
		}

		public virtual int onDisableConditionBySource(string[] sources)
		{
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.onDisableConditionBySource");
			// Do nothing
			return NSGlobals.E_NOT_IMPL;
		}

		public int AckCondition(string acknowledgerID, string comment,
			string[] sources, string[] conditionName,
			DateTime[] activeTime, int[] cookie, out int[] errors)
		{
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.AckCondition");
			try
			{
				return onAckCondition(acknowledgerID, comment, sources,
					conditionName, activeTime, cookie, out errors);
			}
			catch (Exception ex)
			{
				PmacConnection.LogWriter.LogException("AlarmEventServer.AckCondition", ex);
				throw;
			}
		}

		public virtual int onAckCondition(string acknowledgerID, string comment,
			string[] sources, string[] conditionName,
			DateTime[] activeTime, int[] cookie, out int[] errors)
		{
			// The base hook acknowledges nothing and leaves errors null, whatever the lengths of
			// the parallel arrays.
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.onAckCondition");
			// Do nothing
			errors = null;
			return NSGlobals.E_NOT_IMPL;
		}

		public int QueryConditionNames(int eventCategory, out int count, out string[] conditionNames)
		{
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.QueryConditionNames");
			try
			{
				return onQueryConditionNames(eventCategory, out count, out conditionNames);
			}
			catch (Exception ex)
			{
				PmacConnection.LogWriter.LogException("AlarmEventServer.QueryConditionNames", ex);
				throw;
			}
		}

		public virtual int onQueryConditionNames(int eventCategory, out int count, out string[] conditionNames)
		{
			// The base hook returns a zero count and no names for every category.
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.onQueryConditionNames");
			// Do nothing
			count = 0;
			conditionNames = null;
			return NSGlobals.E_NOT_IMPL;
		}

		public int QuerySubConditionNames(string conditionName, out int count, out string[] subConditionNames)
		{
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.QuerySubConditionNames");
			try
			{
				return onQuerySubConditionNames(conditionName, out count, out subConditionNames);
			}
			catch (Exception ex)
			{
				PmacConnection.LogWriter.LogException("AlarmEventServer.QuerySubConditionNames", ex);
				throw;
			}
		}

		public virtual int onQuerySubConditionNames(string conditionName, out int count, out string[] subConditionNames)
		{
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.onQuerySubConditionNames");
			count = 0;
			subConditionNames = null;
			return NSGlobals.E_NOT_IMPL;
		}

		public int QuerySourceConditions(string source, out int count, out string[] conditionNames)
		{
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.QuerySourceConditions");
			try
			{
				return onQuerySourceConditions(source, out count, out conditionNames);
			}
			catch (Exception ex)
			{
				PmacConnection.LogWriter.LogException("AlarmEventServer.QuerySourceConditions", ex);
				throw;
			}
		}

		public virtual int onQuerySourceConditions(string source, out int count, out string[] conditionNames)
		{
			// The base hook returns no condition names for any source.
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.onQuerySourceConditions");
			count = 0;
			conditionNames = null;
			return NSGlobals.E_NOT_IMPL;
		}

		public int EnableConditionByArea2(string[] areas, out int[] errors)
		{
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.EnableConditionByArea2");
			try
			{
				return onEnableConditionByArea2(areas, out errors);
			}
			catch (Exception ex)
			{
				PmacConnection.LogWriter.LogException("AlarmEventServer.EnableConditionByArea2", ex);
				throw;
			}
		}

		public virtual int onEnableConditionByArea2(string[] areas, out int[] errors)
		{
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.onEnableConditionByArea2");
			// Do nothing
			errors = null;
			return NSGlobals.E_NOT_IMPL;
		}

		public int EnableConditionBySource2(string[] sources, out int[] errors)
		{
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.EnableConditionBySource2");
			try
			{
				return onEnableConditionBySource2(sources, out errors);
			}
			catch (Exception ex)
			{
				PmacConnection.LogWriter.LogException("AlarmEventServer.EnableConditionBySource2", ex);
				throw;
			}
		}

		public virtual int onEnableConditionBySource2(string[] sources, out int[] errors)
		{
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.onEnableConditionBySource2");
			// Do nothing
			errors = null;
			return NSGlobals.E_NOT_IMPL;
		}

		public int DisableConditionByArea2(string[] areas, out int[] errors)
		{
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.DisableConditionByArea2");
			try
			{
				return onDisableConditionByArea2(areas, out errors);
			}
			catch (Exception ex)
			{
				PmacConnection.LogWriter.LogException("AlarmEventServer.DisableConditionByArea2", ex);
				throw;
			}
		}

		public virtual int onDisableConditionByArea2(string[] areas, out int[] errors)
		{
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.onDisableConditionByArea2");
			errors = null;
			return NSGlobals.E_NOT_IMPL;
		}

		public int DisableConditionBySource2(string[] sources, out int[] errors)
		{
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.DisableConditionBySource2");
			try
			{
				return onDisableConditionBySource2(sources, out errors);
			}
			catch (Exception ex)
			{
				PmacConnection.LogWriter.LogException("AlarmEventServer.DisableConditionBySource2", ex);
				throw;
			}
		}

		public virtual int onDisableConditionBySource2(string[] sources, out int[] errors)
		{
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.onDisableConditionBySource2");
			errors = null;
			return NSGlobals.E_NOT_IMPL;
		}

		public int GetEnableStateByArea(string[] areas, out bool[] enabled,
			out bool[] effectivelyEnabled, out int[] errors)
		{
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.GetEnableStateByArea");
			try
			{
				return onGetEnableStateByArea(areas, out enabled,
					out effectivelyEnabled, out errors);
			}
			catch (Exception ex)
			{
				PmacConnection.LogWriter.LogException("AlarmEventServer.GetEnableStateByArea", ex);
				throw;
			}
		}

		public virtual int onGetEnableStateByArea(string[] areas, out bool[] enabled,
			out bool[] effectivelyEnabled, out int[] errors)
		{
			// The base hook leaves all three result arrays null rather than sized to the areas
			// argument.
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.onGetEnableStateByArea");
			// Do nothing
			enabled = null;
			effectivelyEnabled = null;
			errors = null;
			return NSGlobals.E_NOT_IMPL;
		}

		public int GetEnableStateBySource(string[] sources, out bool[] enabled,
			out bool[] effectivelyEnabled, out int[] errors)
		{
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.GetEnableStateBySource");
			try
			{
				return onGetEnableStateBySource(sources, out enabled, out effectivelyEnabled, out errors);
			}
			catch (Exception ex)
			{
				PmacConnection.LogWriter.LogException("AlarmEventServer.GetEnableStateBySource", ex);
				throw;
			}
		}

		public virtual int onGetEnableStateBySource(string[] sources, out bool[] enabled,
			out bool[] effectivelyEnabled, out int[] errors)
		{
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.onGetEnableStateBySource");
			// Do nothing
			enabled = null;
			effectivelyEnabled = null;
			errors = null;
			return NSGlobals.E_NOT_IMPL;
		}

		internal static void InitStaticDefs(AppPlugin daPlugin, char sepChar)
		{
			DAPlugin = daPlugin;			//needed for callback into host app
			AreaTreeSeperatorChar = sepChar;
			// Taken once per call, so calling InitStaticDefs again resets StartTime.
			StartTime = DateTime.UtcNow;

			try
			{
				// The helper assembly is looked up in the directory of the host process's main
				// executable, not in this assembly's directory.
				System.Diagnostics.Process process = System.Diagnostics.Process.GetCurrentProcess();
				System.IO.FileInfo finfo = new System.IO.FileInfo(process.MainModule.FileName);

				aeImpl = Assembly.LoadFile(finfo.DirectoryName + "\\QuaveToAEbase.dll");
				// GetType returns null when the type is missing. The next GetMethod call then
				// throws, and control falls into the catch.
				Type areaType = aeImpl.GetType("QuaveTo.Area");
				MethodInfo miCreateArea = areaType.GetMethod("CreateArea");
				// CreateArea is invoked with "Root" and its result cast to EventArea; a result of
				// another type throws InvalidCastException, which the catch handles.
				RootEventArea = (EventArea) miCreateArea.Invoke(aeImpl, new object[] {"Root"});

				Type serverType = aeImpl.GetType("QuaveTo.EventServer");
				// Assigned last, so this call sets miCreateServer only when every step above has
				// succeeded.
				miCreateServer = serverType.GetMethod("CreateEventServer");
			}
			catch (Exception ex)
			{
				PmacConnection.LogWriter.LogException("AlarmEventServer.InitStaticDefs", ex);
				// Any failure replaces RootEventArea with a plain EventArea, even when the loaded
				// root area was already assigned. miCreateServer is not set by this call, so
				// Create falls back to the base constructor unless an earlier call set it.
				RootEventArea = new EventArea("Root");
			}
		}

		internal void RemoveSubscription(EventSubscription es)
		{
			// The exception from the hook is logged and rethrown, so the caller that is removing a
			// subscription sees the failure.
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.RemoveSubscription");
			try
			{
				//First allow abstract subclass to perform cleanup
				onRemoveSubscription(es);
			}
			catch (Exception ex)
			{
				PmacConnection.LogWriter.LogException("AlarmEventServer.RemoveSubscription", ex);
				throw;
			}
		}

		internal EventCategoryDef GetCategoryDefinition(int eventCategory)
		{
			// Returns the first category with the given ID, or null when none matches.
			foreach (EventCategoryDef e in EventCategories)
				if (e.ID == eventCategory)
					return e;
			return null;
		}
		

		internal void SendSimpleEvent(EventSource es, DateTime eventTime, string message, object[] attributes)
		{
			// Send a simple event to all registered subscriptions
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.SendSimpleEvent");
			// Delivers to every subscription in the array that GetAll returns, in that order. No
			// filtering happens here, so any filtering by category, severity or area is up to each
			// subscription's handler.
			EventSubscription[] ss = this.Subscriptions.GetAll();
			foreach (EventSubscription e in ss)
				e.onSendSimpleEvent(es, eventTime, message, attributes);
		}

		internal void SendTrackingEvent(EventSource es, DateTime eventTime,
			string message, string actorID, object[] attributes)
		{
			// Send a tracking event to all registered subscriptions
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.SendTrackingEvent");
			EventSubscription[] ss = this.Subscriptions.GetAll();
			foreach (EventSubscription e in ss)
			{
				// One log line is written per subscription, after its delivery; with no
				// subscriptions only the entry line is logged. The log line reads es.Category and
				// es.DAItemIndex, so es.Category must be non-null.
				e.onSendTrackingEvent(es, eventTime, message, actorID, attributes);
				PmacConnection.LogWriter.LogInfo("AlarmEventServer.SendTrackingEvent (FULLNAME " + es.FullName
					+ " : NAME " + es.Name + " : ETYPE " + es.EType.ToString()	+ " : SEVER " + es.Severity.ToString()
					+ " : CATGRY " + es.Category.ToString() + " : PARENT " + (es.Parent != null ? es.Parent.FullName : "")
					+ " : INDEX " + es.DAItemIndex.ToString() + " : TIME " + eventTime.ToString()
					+ " : ACTOR " + actorID + " : MESSAGE " + message + ")");
			}
		}

		internal void HandleConditionStateChange(EventSource es, DateTime eventTime, ConditionDef activeCond,
			string activeSubCondName, object[] attributes)
		{
			// Conditions must already have been built by a constructor run before this method is
			// called.
			PmacConnection.LogWriter.LogInfo("AlarmEventServer.HandleConditionStateChange");
			//This method invokes every active subscription related to the sender EventSource es
			foreach (EventCondition ec in Conditions)
				if (ec.Def == activeCond && ec.Source == es)		//just pointer compare is sufficient
					ec.onHandleStateChange(eventTime, activeCond, activeSubCondName, attributes);
		}
	}
}
