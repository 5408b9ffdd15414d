/*
 * Wraps a local CIM session bound to one namespace and routes every query, method call and
 * instance change through it, passing options obtained from a shared lock object. Calls that
 * change instances take the lock and release it when done, while InvokeMethod takes the lock and
 * leaves it held until CleanUp runs; queries pass the current lock state into their enumeration
 * options. Adapter, team, parent and VLAN lookups build WQL WHERE clauses with WQLWhereFormat and
 * run them through WQLSelectQuery. Cmdlet-facing helpers report bad names or objects through the
 * caller's cmdlet as errors.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Management.Automation;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;


namespace Intel.PowerShell.Network
{
    public class IntelNetWMIQuery : PSCmdlet
    {
        /// <summary>
        /// Created against the local computer in the constructor and closed by the finalizer, so
        /// every call on this object shares one connection.
        /// </summary>
        public CimSession Session;

        public string NameSpace;

        /// <summary>
        /// Supplies the operation options for each call; BeginLock and RemoveLock pass this query
        /// object to it.
        /// </summary>
        IntelNetWMILockObject IntelNetLockObject;
        /// <summary>
        /// Tracks whether this object currently holds the lock, so repeated BeginLock or RemoveLock
        /// calls reach the lock object at most once each.
        /// </summary>
        bool bLocked;

        /// <summary>
        /// Describes a WHERE clause for WQLWhereFormat: WhereProp, WhereValue and WhereOp are read
        /// at the same index, WhereComboOp needs one fewer entry than WhereProp, and the
        /// value-array fields add an OR-joined group on one property.
        /// </summary>
        public class WhereObject
        {
            public string[] WhereProp;//Props to use in Query
            public string[] WhereValue; //Corrosponding Values
            public string[] WhereOp; // Operations to Take place on the Values
            public string[] WhereComboOp; // Combinded Operation (OR | AND)
            public string WhereValueArrayProp; //Props to use in the Query
            public string[] WhereValueArray; //Corrosponding Values
            public string WhereValueArrayOp; //Operations to use between
        }



        public IntelNetWMIQuery(string NameSpaceString = "root\\intelncs2")
        {
            Session = CimSession.Create(null);
            NameSpace = NameSpaceString;

            IntelNetLockObject = new IntelNetWMILockObject();
        }

        /// <summary>
        /// Releases any lock still held before closing the session.
        /// </summary>
        ~IntelNetWMIQuery()
        {
            CleanUp();
            Session.Close();
        }

        private void BeginLock()
        {
            if (!bLocked)
            {
                IntelNetLockObject.BeginLock(this);
                bLocked = true;
            }
        }

        private void RemoveLock()
        {
            if (bLocked)
            {
                IntelNetLockObject.RemoveLock(this);
                bLocked = false;
            }
        }

        /// <summary>
        /// Call when the cmdlet is done, since InvokeMethod leaves the lock held.
        /// </summary>
        public void CleanUp()
        {
            RemoveLock();
        }

        

        //Calls Methods
        public  CimMethodResult InvokeMethod(CimInstance Class, string szMethod, CimMethodParametersCollection MethodParamInput = null, int context = -1)
        {
            BeginLock();
            // The lock is not released here, so later queries on this object see bLocked as true
            // until CleanUp is called.
            return Session.InvokeMethod(NameSpace, Class, szMethod, MethodParamInput, IntelNetLockObject.GetInvokeMethodOptions(context));
        }

        public CimMethodResult InvokeMethod(string ClassName, string szMethod, CimMethodParametersCollection MethodParamInput = null, int context = -1)
        {
           
            BeginLock();
            return Session.InvokeMethod(NameSpace, ClassName, szMethod, MethodParamInput, IntelNetLockObject.GetInvokeMethodOptions(context));
        }

        public void SetObject(CimInstance moClass)
        {
            BeginLock();
            Session.ModifyInstance(NameSpace, moClass, IntelNetLockObject.GetPutOptions());
            RemoveLock();
        }

        public void RemoveObject(CimInstance moClass)
        {
            BeginLock();
            Session.DeleteInstance(NameSpace, moClass, IntelNetLockObject.GetPutOptions());
            RemoveLock();
        }

        /// <summary>
        /// Returns a new instance built from the class definition read from the session; nothing is
        /// stored in the namespace by this call.
        /// </summary>
        public CimInstance GetClassDefObj(string strClass)
        {

            return new CimInstance(Session.GetClass(NameSpace, strClass, IntelNetLockObject.GetObjectGetOptions()));
        }

        public void CreateObject(CimInstance Class)
        {
            BeginLock();
            Session.CreateInstance(NameSpace, Class, IntelNetLockObject.GetPutOptions());
            RemoveLock();
        }

        //Queries
        public CimInstance[] AssociationQuery(CimInstance SourceObject, string ResultClass)
        {
            // Association class and both role filters are null, so every instance of ResultClass
            // associated with SourceObject by any association is returned.
            var enumerator = Session.EnumerateAssociatedInstances(NameSpace, SourceObject, null, ResultClass, null, null, IntelNetLockObject.GetEnumerationOptions(bLocked, -1));
            var item = new List<CimInstance>();
            // Enumerating into a list pulls all results before returning, so the caller gets a
            // complete array.
            foreach (var obj in enumerator)
            {
                item.Add(obj);
            }
            return item.ToArray();
        }

        public CimInstance[] ReferencesQuery(CimInstance SourceObject, string AssociatedClass)
        {

            // Returns the association instances of AssociatedClass that reference SourceObject,
            // not the objects at their other end.
            var enumerator = Session.EnumerateReferencingInstances(NameSpace, SourceObject, AssociatedClass, null, IntelNetLockObject.GetEnumerationOptions(bLocked, -1));
            var item = new List<CimInstance>();
            foreach (var obj in enumerator)
            {
                item.Add(obj);
            }
            return item.ToArray();
        }

        /// <summary>
        /// Class and where are inserted into the query text as given, so any quoted values in where
        /// should already be escaped, as WQLWhereFormat does.
        /// </summary>
        public CimInstance[] WQLSelectQuery(string Class, string where = null, int context = -1)
        {
            StringBuilder szQuery = new StringBuilder("SELECT * FROM ");
            // Options are read before the query runs, using the lock state at this moment.
            var options = IntelNetLockObject.GetEnumerationOptions(bLocked, context);

            szQuery.Append(Class);
            if (where != null)
                szQuery.AppendFormat(" WHERE {0}", where);

            var enumerator = Session.QueryInstances(NameSpace, "WQL", szQuery.ToString(),options);
            var item = new List<CimInstance>();
            foreach (var obj in enumerator)
            {
                item.Add(obj);
            }
            return item.ToArray();
        }

        /// <summary>
        /// Doubles backslashes first, then escapes single quotes, so the backslash added before a
        /// quote is not doubled again; a value a'b becomes a\'b.
        /// </summary>
        private string EscapeWQLValue(string szValue)
        {
            if (szValue == null)
                return szValue;
            return szValue.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Emits "prop op 'value'" for each entry, joined by WhereComboOp, then an optional group;
        /// for props {Name}, values {x}, ops {=} and array prop ParentId with values {a, b} and op
        /// =, the result is Name = 'x' AND (ParentId = 'a' OR ParentId = 'b' ).
        /// </summary>
        public string WQLWhereFormat(WhereObject oWhere)
        {
            StringBuilder where = new StringBuilder();
            // WhereValue, WhereOp and WhereComboOp are indexed by this loop, so they must be at
            // least as long as WhereProp (WhereComboOp one shorter).
            for (int i = 0; i < oWhere.WhereProp.Length; i++)
            {
                //Check for 'like'... remove '*' and '?'
                if( oWhere.WhereOp[i].Equals("LIKE",StringComparison.CurrentCultureIgnoreCase))
                {
                    // Wildcards are converted before escaping and are written back into the
                    // caller's array, so the WhereObject's values are changed after the call;
                    // Ether* becomes Ether%.
                    oWhere.WhereValue[i] = oWhere.WhereValue[i].Replace("*","%");
                    oWhere.WhereValue[i] = oWhere.WhereValue[i].Replace("?", "_");
                }

                where.AppendFormat("{0} {1} '{2}' ",oWhere.WhereProp[i], oWhere.WhereOp[i], EscapeWQLValue(oWhere.WhereValue[i]));

                // The combining operator is skipped after the last clause so the text does not end
                // with a dangling AND or OR.
                if (i + 1 != oWhere.WhereProp.Length)
                    where.AppendFormat("{0} ", oWhere.WhereComboOp[i]);
               
            }

            // The group is always joined with AND, and the values inside it are joined with OR.
            if(oWhere.WhereValueArray != null)
            {
                where.AppendFormat("AND (");
                for (int i = 0; i < oWhere.WhereValueArray.Length; i++)
                {
                    if (oWhere.WhereValueArrayOp.Equals("LIKE", StringComparison.CurrentCultureIgnoreCase))
                    {
                        oWhere.WhereValueArray[i] = oWhere.WhereValueArray[i].Replace("*", "%");
                        oWhere.WhereValueArray[i] = oWhere.WhereValueArray[i].Replace("?", "_");
                    }

                    where.AppendFormat("{0} {1} '{2}' ",oWhere.WhereValueArrayProp, oWhere.WhereValueArrayOp, EscapeWQLValue(oWhere.WhereValueArray[i]));

                    if (i + 1 != oWhere.WhereValueArray.Length)
                        where.AppendFormat("OR ");
                }
                where.AppendFormat(")");
            }
            return where.ToString();
        }
        /// <summary>
        /// Same clause building as the WhereObject overload without the value-array group; LIKE
        /// values are also rewritten in the caller's WhereValue array.
        /// </summary>
        public string WQLWhereFormat(string[] WhereProp, string[] WhereValue, string[] WhereOp, string[] WhereCombOp = null)
        {
            StringBuilder where = new StringBuilder();
            for (int i = 0; i < WhereProp.Length; i++)
            {
                //Check for 'like'... remove '*' and '?'
                if (WhereOp[i].Equals("LIKE", StringComparison.CurrentCultureIgnoreCase))
                {
                    WhereValue[i] = WhereValue[i].Replace("*", "%");
                    WhereValue[i] = WhereValue[i].Replace("?", "_");
                }

                where.AppendFormat("{0} {1} '{2}' ", WhereProp[i], WhereOp[i], EscapeWQLValue(WhereValue[i]));

                // WhereCombOp may be null only when WhereProp has one entry, because it is read
                // only between clauses.
                if (i + 1 != WhereProp.Length)
                    where.AppendFormat("{0} ", WhereCombOp[i]);

            }
            return where.ToString();
        }

        /// <summary>
        /// Chooses one source in order: names, then supplied instances, then all present adapters;
        /// only the first source that is not null is used.
        /// </summary>
        public List<CimInstance> GetAdapterObjects(Cmdlet cmdletObj, bool bLimitError, String[] szAdapterNameArray = null, CimInstance[] AdapterArray = null)
        {
            
            List<CimInstance> Adapters = new List<CimInstance>();
            bool bFoundprior = true;
            if (szAdapterNameArray != null)
            {

                foreach (string szName in szAdapterNameArray)
                {
                    // Each name is matched with LIKE against both Name and OriginalDisplayName, so
                    // * and ? in the name act as wildcards.
                    string where = WQLWhereFormat(
                        new string[] { "Name", "OriginalDisplayName" },
                        new string[] { szName, szName },
                        new string[] { "like", "like" },
                        new string[] { "OR" });

                    CimInstance[] tmpAdapters = GetPresentAdapters(where, null);
                    // bFoundprior makes only the first unmatched name raise an error; the error
                    // record carries the whole name array rather than the missing name.
                    if ((!bLimitError) && bFoundprior && tmpAdapters.Length == 0)
                    {
                        cmdletObj.WriteError(new ErrorRecord(
                            new Exception(OutputMessages.FailedToFindAdapter),
                            OutputMessages.GenericQuailifiedErrorID,
                            ErrorCategory.InvalidArgument,
                            szAdapterNameArray));
                        bFoundprior = false;
                    }
                    foreach (CimInstance Adapter in tmpAdapters)
                        Adapters.Add(Adapter);
                }
            }
            else if (AdapterArray != null)
            {
                foreach (CimInstance Adapter in AdapterArray)
                {
                    // Objects of the wrong class are reported and skipped, and the rest are still
                    // processed.
                    if (!CommonCode.ValidateClass(Adapter, "IANet_PhysicalEthernetAdapter"))
                    {
                        cmdletObj.WriteError(new ErrorRecord(
                            new Exception(OutputMessages.FailedToFindAdapter),
                            OutputMessages.GenericQuailifiedErrorID,
                            ErrorCategory.InvalidArgument,
                            AdapterArray));
                        continue;
                    }
                    // Re-reads each supplied instance from the session so the returned objects
                    // hold current property values.
                    Adapters.Add(Session.GetInstance(NameSpace, Adapter));
                }
            }
            else
            {
                foreach (CimInstance Adapter in GetPresentAdapters(null, null))
                    Adapters.Add(Adapter);
            }
            return Adapters;
        }

        /// <summary>
        /// Unlike GetAdapterObjects, matches with = so no wildcards apply, keeps only the first
        /// match, and returns null when neither a name nor an instance is given.
        /// </summary>
        public CimInstance GetAdapterObject(Cmdlet cmdletObj, bool bLimitError, String szAdapterName = null, CimInstance InputAdapter = null)
        {
          
            CimInstance Adapter = null;
            if (szAdapterName != null)
            {
                string where = WQLWhereFormat(
                    new string[] { "Name", "OriginalDisplayName" },
                    new string[] { szAdapterName,szAdapterName },
                    new string[] { "=","=" },
                    new string[] { "OR" });
                Adapter = CommonCode.First( GetPresentAdapters(where, null));

                //If we did not find the 'Adapter' Error
                if ((!bLimitError) && (Adapter == null))
                {
                    // ThrowTerminatingError stops the cmdlet, so a missing adapter never returns
                    // null here unless bLimitError is set.
                    cmdletObj.ThrowTerminatingError(new ErrorRecord(
                        new Exception(string.Format(OutputMessages.InvalidString, "Name")),
                        OutputMessages.GenericQuailifiedErrorID,
                        ErrorCategory.InvalidArgument,
                        szAdapterName));
                }

            }
            else if (InputAdapter != null)
            {
                if (!CommonCode.ValidateClass(InputAdapter, "IANet_PhysicalEthernetAdapter"))
                {
                    // Throws, so the assignment below is reached only for an instance of the
                    // adapter class.
                    cmdletObj.ThrowTerminatingError(new ErrorRecord(
                        new Exception(string.Format(OutputMessages.InvalidObject, "Adapter")),
                        OutputMessages.GenericQuailifiedErrorID,
                        ErrorCategory.InvalidArgument,
                        InputAdapter));
                }
                Adapter = InputAdapter;
            }

            return Adapter;
        }

        /// <summary>
        /// Runs the adapter query with the optional WHERE text and drops every adapter whose
        /// AdapterStatus has the HW_MISSING bits set.
        /// </summary>
        public CimInstance[] GetPresentAdapters(string Where, IntelNetWMILockObject IntelNetLockObject)
        {
            var initial = WQLSelectQuery("IANet_PhysicalEthernetAdapter", Where);
            var adapters = new List<CimInstance>();
            foreach (var obj in initial)
            {
                // AdapterStatus is unboxed directly as uint, so the property must hold that type.
                if (((uint)obj.CimInstanceProperties["AdapterStatus"].Value & Constants.HW_MISSING) != Constants.HW_MISSING)

                    adapters.Add(obj);
            }
            return adapters.ToArray();
        }

        /// <summary>
        /// Chooses one source in order: team names, member adapter, team instances, then all teams.
        /// </summary>
        public List<CimInstance> GetTeamObjects(Cmdlet cmdletObj, bool bLimitError, string[] szTeamNameArray = null, CimInstance[] TeamObjArray = null, CimInstance MemeberAdapter = null)
        {
            List<CimInstance> Teams = new List<CimInstance>();
            bool bFoundprior = true;

            if (szTeamNameArray != null)
            {
                foreach (string szTeamName in szTeamNameArray)
                {
                    // Each name is matched with LIKE against both TeamName and Team.
                    string where = WQLWhereFormat(
                        new string[] { "TeamName", "Team" },
                        new string[] { szTeamName, szTeamName },
                        new string[] { "like", "Like" },
                        new string[] { "OR" });
                   
                    CimInstance[] tmpTeams = WQLSelectQuery("IANet_TeamofAdapters", where);

                    // As with adapters, only the first team name that matches nothing raises an
                    // error.
                    if ((!bLimitError) && bFoundprior && tmpTeams.Length == 0)
                    {
                        cmdletObj.WriteError(new ErrorRecord(
                            new Exception(string.Format(OutputMessages.InvalidString, "TeamName")),
                            OutputMessages.GenericQuailifiedErrorID,
                            ErrorCategory.InvalidArgument,
                            szTeamNameArray));
                        bFoundprior = false;
                    }
                    foreach(CimInstance Obj in tmpTeams)
                        Teams.Add(Obj);
                }
            }
            else if (MemeberAdapter != null)
            {
                if (!CommonCode.ValidateClass(MemeberAdapter, "IANet_PhysicalEthernetAdapter"))
                {
                    cmdletObj.WriteError(new ErrorRecord(
                        new Exception(string.Format(OutputMessages.InvalidObject, "MemberOfTheTeam")),
                        OutputMessages.GenericQuailifiedErrorID,
                        ErrorCategory.InvalidArgument,
                        MemeberAdapter));
                    // An adapter of the wrong class ends the call with an empty list.
                    return Teams;
                }
                // Finds the team-member association instances that reference the adapter.
                CimInstance[] MemberRefObj = ReferencesQuery(MemeberAdapter, "IANet_TeamedMemberAdapter");


                if (MemberRefObj.Length != 0)
                {
                    // Only the first association is used, so at most one team is returned for the
                    // adapter.
                    CimInstance temp = CommonCode.First(MemberRefObj);
                    // GroupComponent holds a reference to the team; it is re-read to get its full
                    // current properties.
                    CimInstance Team = GetUpdatedObject((CimInstance)temp.CimInstanceProperties["GroupComponent"].Value);
                    Teams.Add(Team);
                }

            }
            else if (TeamObjArray != null)
            {
                foreach (CimInstance Team in TeamObjArray)
                {
                    if (!CommonCode.ValidateClass(Team, "IANet_TeamofAdapters"))
                    {
                        cmdletObj.WriteError(new ErrorRecord(
                            new Exception(string.Format(OutputMessages.InvalidObject, "Team")),
                            OutputMessages.GenericQuailifiedErrorID,
                            ErrorCategory.InvalidArgument,
                            TeamObjArray));
                        continue;
                    }
                    Teams.Add(Team);
                }
            }
            else
            {
                foreach (CimInstance Obj in WQLSelectQuery("IANet_TeamofAdapters"))
                    Teams.Add(Obj);
            }
            return Teams;
        }

        /// <summary>
        /// Each name may match adapters, teams or both, and all matches are added; with neither
        /// names nor instances the list stays empty.
        /// </summary>
        public List<CimInstance> GetParentObject(Cmdlet cmdletObj, bool bLimitErrors, string[] szParentNameArray = null, CimInstance[] ParentArray = null)
        {
            List<CimInstance> Parents = new List<CimInstance>();
            bool bFoundprior = true;
            if (szParentNameArray != null)
            {
                foreach (string szParent in szParentNameArray)
                {
                    string where = WQLWhereFormat(
                        new string[] { "Name", "OriginalDisplayName" },
                        new string[] { szParent, szParent },
                        new string[] { "like", "like" },
                        new string[] { "OR" });

                    
                    CimInstance[] Adapters = GetPresentAdapters(where, null);
                    foreach (CimInstance Adapter in Adapters)
                        Parents.Add(Adapter);

                    where = WQLWhereFormat(
                       new string[] { "TeamName", "Team" },
                       new string[] { szParent, szParent },
                       new string[] { "like", "Like" },
                       new string[] { "OR" });

                    CimInstance[] Teams = WQLSelectQuery("IANet_TeamofAdapters", where);

                     foreach (CimInstance Team in Teams) 
                        Parents.Add(Team);
                    

                    // An error is raised only when a name matches neither adapters nor teams, and
                    // only for the first such name.
                    if ((!bLimitErrors) && bFoundprior &&  Teams.Length == 0 && Adapters.Length == 0)
                    {
                        cmdletObj.WriteError(new ErrorRecord(
                            new Exception(string.Format(OutputMessages.InvalidString, "ParentName")),
                            OutputMessages.GenericQuailifiedErrorID,
                            ErrorCategory.InvalidArgument,
                            szParentNameArray));
                        bFoundprior = false;
                    }

                }
            }
            else if (ParentArray != null)
            {
                foreach (CimInstance Obj in ParentArray)
                {
                    // Accepts objects of either the adapter or the team class and skips anything
                    // else after reporting it.
                    if (!CommonCode.ValidateClass(Obj, "IANet_PhysicalEthernetAdapter") && !CommonCode.ValidateClass(Obj, "IANet_TeamofAdapters"))
                    {
                        cmdletObj.WriteError(new ErrorRecord(
                            new Exception(string.Format(OutputMessages.InvalidObject, "Parent")),
                            OutputMessages.GenericQuailifiedErrorID,
                            ErrorCategory.InvalidArgument,
                            ParentArray));
                        continue;
                    }
                    Parents.Add(Obj);
                }
            }
            return Parents;
        }

        /// <summary>
        /// Filters VLANs by parent, by VLAN number, by both, or returns all when neither is given.
        /// </summary>
        public List<CimInstance>GetVlans(List<CimInstance> ParentList = null, string[] szVlanIDs = null)
        {
            List<CimInstance> Vlans = new List<CimInstance>();
            //Get any existing vlans on the parent
            if (szVlanIDs != null)
            {
                
                if(!CommonCode.ListIsNullOrEmpty(ParentList))
                {
                    foreach(string szVlanID in szVlanIDs)
                    {
                        foreach(CimInstance Parent in ParentList)
                        {
                            string szKey;
                            // A VLAN's ParentId is matched against the team's Name or the
                            // adapter's DeviceID, depending on the parent's class.
                            if (CommonCode.ValidateClass(Parent, "IANet_TeamOfAdapters"))
                                szKey = "Name";
                            else
                                szKey = "DeviceID";

                            // Parent and VLAN number are combined with AND, and only the first
                            // match is kept for each pair, so two IDs across three parents run six
                            // queries.
                            string where = WQLWhereFormat(
                                new string[] { "ParentId", "VLANNumber" },
                                new string[] { Parent.CimInstanceProperties[szKey].Value.ToString(), szVlanID },
                                new string[] { "=", "=" },
                                new string[] { "AND" });

                            CimInstance Vlan = CommonCode.First(WQLSelectQuery("IANet_VLAN", where));
                            if (Vlan != null)
                                Vlans.Add(Vlan);
                        }
                    }
                }
                else
                {
                    foreach (string szVlanID in szVlanIDs)
                    {
                        // Without parents every VLAN with the number is returned, whatever its
                        // parent.
                        string where = WQLWhereFormat(
                            new string[] { "VLANNumber" },
                            new string[] { szVlanID },
                            new string[] { "=" },
                            null);
                         foreach( CimInstance Vlan in WQLSelectQuery("IANet_VLAN", where))
                            Vlans.Add(Vlan);
                    }
                }
                
            }
            else
            {
                if (!CommonCode.ListIsNullOrEmpty(ParentList))
                {
                    foreach (CimInstance Parent in ParentList)
                    {
                        string szKey;
                        if (CommonCode.ValidateClass(Parent, "IANet_TeamOfAdapters"))
                            szKey = "Name";
                        else
                            szKey = "DeviceID";

                        // All VLANs of each parent are returned in parent order.
                        string where = WQLWhereFormat(
                            new string[] { "ParentId" },
                            new string[] { Parent.CimInstanceProperties[szKey].Value.ToString() },
                            new string[] { "=" },
                            null);

                        foreach (CimInstance Vlan in WQLSelectQuery("IANet_VLAN", where))
                            Vlans.Add(Vlan);
                    }
                }
                else
                {
                    //Return All of the Vlans
                    foreach (CimInstance Vlan in WQLSelectQuery("IANet_VLAN"))
                        Vlans.Add(Vlan);
                }
            }

            return Vlans;
        }

        /// <summary>
        /// Fetches a fresh copy of the instance from the session using the get options.
        /// </summary>
        public CimInstance GetUpdatedObject(CimInstance Object)
        {
            return Session.GetInstance(NameSpace, Object, IntelNetLockObject.GetObjectGetOptions());
        }

        /// <summary>
        /// Builds a path of the form \\SERVER\namespace:Class.Key="v" or, when relative,
        /// Class.Key="v"; the server name is upper-cased and forward slashes in the namespace
        /// become backslashes.
        /// </summary>
        public string GetObjectPath(CimInstance Object, bool bRelative = false)
        {
            StringBuilder Path = new StringBuilder();
            if(bRelative)
            {
                Path.Append(Object.CimSystemProperties.ClassName);
            }
            else
            {
                Path.AppendFormat("\\\\{0}\\{1}:{2}",
                    Object.CimSystemProperties.ServerName.ToUpper(),
                    Object.CimSystemProperties.Namespace.Replace("/", "\\"),
                    Object.CimSystemProperties.ClassName);
            }
            // The first key is preceded by a dot and later keys by commas, giving
            // Class.A="1",B="2" for key properties A and B.
            bool bFirstKey = true;

            foreach (var property in Object.CimClass.CimClassProperties)
            {
                foreach (var qualifier in property.Qualifiers)
                {
                    // The comparison is case-sensitive, so only a qualifier named exactly key
                    // marks a property as a key.
                    if(qualifier.Name == "key")
                    {
                        if(bFirstKey)
                        {
                            Path.Append(".");
                            bFirstKey = false;
                        }
                        else
                        {
                            Path.Append(",");
                        }
                        Path.AppendFormat( "{0}=\"{1}\"", property.Name, Object.CimInstanceProperties[property.Name].Value.ToString());
                        // Stops after the key qualifier so each key property is written only once.
                        break;
                    }
                }
            }
            return Path.ToString();
        }

    }
}
