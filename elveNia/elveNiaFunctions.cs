/*
 * Exposes static entry points over an MC3 API service: signing in, reading a user, projects,
 * design models, revisions, storeys and AHUs, exporting space data to files, and writing space
 * property sets back. magiCadLogin must succeed first, because it saves the auth manager and
 * session in static fields, and every other call builds a new MC3ApiService from the saved
 * session's access token. Read methods return indented JSON with null properties left out, and an
 * empty string on failure. The two space methods write attachment, space and storey JSON files
 * into a folder and return "Ok", "Empty" or "". exportSpaceData keeps one open transaction id per
 * design model in a static list, so a run of calls for the same model can share a transaction
 * until one of them closes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Newtonsoft.Json;

using MC3.MCConnector.Common.Configuration;
using MC3.MCConnector.Common.Authentication;
using MC3.MCConnector.Common.Services;
using MC3.MCConnector.Common.Utils;
using MC3.MCConnector.Common.Enums;
using MC3.MCConnector.ApiClient.Serialization;
using MC3.MCConnector.ApiClient.Model.Common;
using MC3.MCConnector.ApiClient.Model.MEP;

namespace elveNia
{
    /// <summary>
    /// All state is static, so every caller in the process shares one login and one set of open
    /// transactions.
    /// </summary>
    public class elveNiaFunctions
    {
        /// <summary>
        /// Set only by a successful magiCadLogin; each API method reads its access token, so none
        /// of them can run before that login.
        /// </summary>
        private static ConnectorAuthSession savedSession;

        /// <summary>
        /// Set together with savedSession on a successful login and used only by magiCadLogout.
        /// </summary>
        private static ConnectorAuthManager savedAuthManager;

        /// <summary>
        /// Each entry is a pair: [0] design model id, [1] transaction id, one entry per model.
        /// </summary>
        private static List<List<string>> savedTransactions = new List<List<string>>();

        /// <summary>
        /// Shared scratch value for exportSpaceData; each call overwrites it from savedTransactions
        /// before using it.
        /// </summary>
        private static string trID = "";

        /// <summary>
        /// Returns -1 if the configuration fetch or the login fails, and 0 on success. The static
        /// fields are assigned only after both steps pass, so a failed attempt leaves any earlier
        /// session in place.
        /// </summary>
        public static int magiCadLogin(string configServerUrl)
        {
            ConfigManager.Instance.Initialize(configServerUrl, "revit", "2024");
            if (!ConfigManager.Instance.FetchConfiguration())
            {
                return -1;
            }

            var authManager = new ConnectorAuthManager(ConfigManager.Instance.AuthUrl, GetAuthClient());
            // A login that reports success but yields a null session or a null access token is
            // still treated as a failure.
            if (!authManager.Login(out ConnectorAuthSession authSession) || authSession == null || authSession.GetAccessToken() == null)
            {
                return -1;
            }

            savedAuthManager = authManager;
            savedSession = authSession;

            return 0;
        }

        /// <summary>
        /// Returns -1 when Logout reports false, otherwise 0; savedSession is not cleared here.
        /// </summary>
        public static int magiCadLogout()
        {
            if (!savedAuthManager.Logout())
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Returns first and last name joined by one space, or "" if the user request fails.
        /// </summary>
        public static string magiCadUser()
        {
            var mc3Service = new MC3ApiService(ConfigManager.Instance.MC3ApiUrl, savedSession.GetAccessToken(), ProjectSourceId.REVIT);

            var result = new OperationResult();
            if (!mc3Service.GetMC3User(out User mc3User, result))
            {
                return "";
            }

            return mc3User.FirstName + " " + mc3User.LastName;
        }

        /// <summary>
        /// On failure a message goes to the console and "" is returned.
        /// </summary>
        public static string getMC3Projects()
        {
            var mc3Service = new MC3ApiService(ConfigManager.Instance.MC3ApiUrl, savedSession.GetAccessToken(), ProjectSourceId.REVIT);

            var result = new OperationResult();
            if (!mc3Service.GetMC3Projects(out List<Project> mc3Projects, result))
            {
                Console.WriteLine("Get MC3 projects failed");
                return "";
            }

            // The same settings are used for every JSON result in this class: indented output with
            // null-valued properties omitted.
            return JsonConvert.SerializeObject(mc3Projects, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        }

        /// <summary>
        /// Returns only design models whose DisciplineId is exactly "EGY"; the others are removed
        /// from the list before serialization.
        /// </summary>
        public static string getMC3DesignModels(string projectId)
        {
            var mc3Service = new MC3ApiService(ConfigManager.Instance.MC3ApiUrl, savedSession.GetAccessToken(), ProjectSourceId.REVIT);

            var result = new OperationResult();
            if (!mc3Service.GetDesignModels(projectId, out List<DesignModelInfo> designModelInfos, "", "", result))
            {
                Console.WriteLine("Get MC3 GetDesignModels failed");
                return "";
            }
            // Iterates over a copy so that removing from designModelInfos does not break the
            // enumeration.
            foreach (var designModel in new List<DesignModelInfo>(designModelInfos))
            {
                if (!designModel.DisciplineId.Equals("EGY"))
                {
                    designModelInfos.Remove(designModel);
                }
            }
            return JsonConvert.SerializeObject(designModelInfos, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        }

        /// <summary>
        /// Returns the model's revisions as JSON, or "" if the request fails.
        /// </summary>
        public static string getMC3DesignModelRevisions(string designModelId)
        {
            var mc3Service = new MC3ApiService(ConfigManager.Instance.MC3ApiUrl, savedSession.GetAccessToken(), ProjectSourceId.REVIT);

            var result = new OperationResult();
            if (!mc3Service.GetRevisions(designModelId, out List<Revision> revisions, false, result))
            {
                return "";
            }

            return JsonConvert.SerializeObject(revisions, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        }

        /// <summary>
        /// Returns the storeys of the given revision as JSON, or "" if the request fails.
        /// </summary>
        public static string getMC3DesignModelRevisionStories(string designModelId, int revisionNumber)
        {
            var mc3Service = new MC3ApiService(ConfigManager.Instance.MC3ApiUrl, savedSession.GetAccessToken(), ProjectSourceId.REVIT);

            var result = new OperationResult();
            if (!mc3Service.GetStoreysFromDesignModel(designModelId, out List<McBuildingStorey> mcBuildingStoreys, revisionNumber, result))
            {
                return "";
            }

            return JsonConvert.SerializeObject(mcBuildingStoreys, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        }

        /// <summary>
        /// Returns every service AHU of the revision, unfiltered, as JSON, or "" if the request
        /// fails.
        /// </summary>
        public static string getMC3DesignModelRevisionAHUsAll(string designModelId, int revisionNumber)
        {
            var mc3Service = new MC3ApiService(ConfigManager.Instance.MC3ApiUrl, savedSession.GetAccessToken(), ProjectSourceId.REVIT);

            var result = new OperationResult();
            if (!mc3Service.GetServiceAhus(designModelId, revisionNumber, out List<McServiceAhu> mcServiceAhus, result))
            {
                return "";
            }

            return JsonConvert.SerializeObject(mcServiceAhus, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        }

        /// <summary>
        /// Get MC3 spaces from MC3 design models and save the data to shared file
        /// </summary>
        /// <param name="designModelId">MC3 design model id</param>
        /// <param name="revisionNumber">MC3 design model revision number</param>
        /// <param name="floorIds">Floor ids</param>
        /// <param name="saveFilePath">File path to save </param>
        public static string getMC3DesignModelRevisionSpaces(string designModelId, int revisionNumber, string floorIds, string saveFilePath)
        {
            // Writes three kinds of files into saveFilePath: one per kept space boundary
            // container, one for the filtered spaces and one for the filtered storeys. Any failed
            // request returns "" and leaves the files written so far in place.
            var mc3Service = new MC3ApiService(ConfigManager.Instance.MC3ApiUrl, savedSession.GetAccessToken(), ProjectSourceId.REVIT);

            // floorIds is a ';'-separated list, and an id is kept if it is one of its entries.
            var floorIdsArray = floorIds.Split(';');

            var result = new OperationResult();
            // The returned entities are cast to McSpaceBoundaryContainerHeader below, so every
            // entity of this type must be that class, or Cast throws when the loop reaches it.
            if (!mc3Service.GetEntitiesFromDesignModel(designModelId, new List<string> { "mcSpBryContainer" }, revisionNumber, out List<IMC3Entity> spaceBoundaries, result))
            {
                return "";
            }

            // With no containers, nothing is written at all, not even the spaces or storeys files.
            if (!spaceBoundaries.Any())
            {
                return "Empty";
            }

            foreach (var container in spaceBoundaries.Cast<McSpaceBoundaryContainerHeader>())
            {
                byte[] attachmentData = null;

                // A single failed download aborts the whole method, even for a container that the
                // floor filter would skip.
                if (!mc3Service.GetAttachment(designModelId, container.EntityType, container.EntityId, "data", revisionNumber, ref attachmentData, result))
                {
                    return "";
                }

                if (attachmentData != null && attachmentData.Length > 0)
                {
                    // Only the first entry of StoreyIds is checked. With floorIds "A;B", a
                    // container whose StoreyIds is ["B","C"] is written, but one with ["C","B"] is
                    // skipped. The attachment is downloaded before this check.
                    if (!floorIdsArray.Contains(container.StoreyIds[0]))
                    {
                        continue;
                    }

                    // The parsed list is not kept. If the bytes are not JSON the converter can
                    // read, this throws before the file for that container is written.
                    JsonConvert.DeserializeObject<List<IMC3Entity>>(Encoding.Default.GetString(attachmentData), new MC3EntityConverter());

                    // The raw bytes are saved as "<container EntityId>.json", replacing any file
                    // of that name.
                    File.WriteAllBytes(Path.Combine(saveFilePath, container.EntityId + ".json"), attachmentData);
                }
            }

            // A separate OperationResult, so errors from the attachment loop do not mix with those
            // of this call.
            var spacesResult = new OperationResult();
            if (!mc3Service.GetSpaces(designModelId, revisionNumber, out List<McSpace> mcSpaces, spacesResult))
            {
                return "";
            }

            // Spaces are matched to floorIds by their StoreyId, and removal again goes through a
            // copy.
            List<McSpace> spaceList = new List<McSpace>(mcSpaces);
            foreach (var space in spaceList)
            {
                if (!floorIdsArray.Contains(space.StoreyId))
                {
                    mcSpaces.Remove(space);
                }
            }

            var spacesJson = JsonConvert.SerializeObject(mcSpaces, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            // Saved as "<designModelId>_spaces.json"; if no space matches, an empty JSON array is
            // written.
            File.WriteAllText(Path.Combine(saveFilePath, designModelId + "_spaces.json"), spacesJson);

            var storeysResult = new OperationResult();
            if (!mc3Service.GetStoreysFromDesignModel(designModelId, out List<McBuildingStorey> mcBuildingStoreys, revisionNumber, storeysResult))
            {
                return "";
            }

            // Storeys are matched by their own EntityId, so the same floorIds list selects storeys
            // directly and spaces through their StoreyId.
            List<McBuildingStorey> buildingStoreyList = new List<McBuildingStorey>(mcBuildingStoreys);
            foreach (var storey in buildingStoreyList)
            {
                if (!floorIdsArray.Contains(storey.EntityId))
                {
                    mcBuildingStoreys.Remove(storey);
                }
            }

            var storeysJson = JsonConvert.SerializeObject(mcBuildingStoreys, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            // Saved as "<designModelId>_stories.json", next to the spaces file.
            File.WriteAllText(Path.Combine(saveFilePath, designModelId + "_stories.json"), storeysJson);

            // "Ok" is returned only after all three kinds of files have been written.
            return "Ok";
        }

        /// <summary>
        /// Get MC3 spaces from MC3 design models and save the data to shared file
        /// </summary>
        /// <param name="designModelId">MC3 design model id</param>
        /// <param name="revisionNumber">MC3 design model revision number</param>
        /// <param name="ahuIds">AHU ids</param>
        /// <param name="saveFilePath">File path to save </param>
        public static string getMC3DesignModelRevisionSpacesAHUs(string designModelId, int revisionNumber, string ahuIds, string saveFilePath)
        {
            // Unlike the floor variant, every container attachment is written. Spaces are chosen
            // through the selected AHUs, and storeys are written unfiltered.
            var mc3Service = new MC3ApiService(ConfigManager.Instance.MC3ApiUrl, savedSession.GetAccessToken(), ProjectSourceId.REVIT);

            var ahuIdsArray = ahuIds.Split(';');

            var result = new OperationResult();
            if (!mc3Service.GetEntitiesFromDesignModel(designModelId, new List<string> { "mcSpBryContainer" }, revisionNumber, out List<IMC3Entity> spaceBoundaries, result))
            {
                return "";
            }

            // Reuses the result object from the entity request instead of a new one.
            if (!mc3Service.GetServiceAhus(designModelId, revisionNumber, out List<McServiceAhu> mcServiceAhus, result))
            {
                return "";
            }

            // Returns "Empty" when either the containers or the AHUs are missing, before any file
            // is written.
            if (!spaceBoundaries.Any() || !mcServiceAhus.Any())
            {
                return "Empty";
            }

            foreach (var container in spaceBoundaries.Cast<McSpaceBoundaryContainerHeader>())
            {
                byte[] attachmentData = null;

                // One failed download returns "" and leaves earlier attachment files on disk.
                if (!mc3Service.GetAttachment(designModelId, container.EntityType, container.EntityId, "data", revisionNumber, ref attachmentData, result))
                {
                    return "";
                }

                if (attachmentData != null && attachmentData.Length > 0)
                {
                    // Throws here on an attachment the converter cannot read, before that file is
                    // written.
                    JsonConvert.DeserializeObject<List<IMC3Entity>>(Encoding.Default.GetString(attachmentData), new MC3EntityConverter());

                    File.WriteAllBytes(Path.Combine(saveFilePath, container.EntityId + ".json"), attachmentData);
                }
            }

            var spacesResult = new OperationResult();
            if (!mc3Service.GetSpaces(designModelId, revisionNumber, out List<McSpace> mcSpaces, spacesResult))
            {
                return "";
            }

            // After this loop, mcServiceAhus holds only the AHUs named in ahuIds.
            List<McServiceAhu> mcServiceAhuList = new List<McServiceAhu>(mcServiceAhus);
            foreach (var ahu in mcServiceAhuList)
            {
                // Kept if it is one of the ';'-separated ahuIds, as with floor ids.
                if (!ahuIdsArray.Contains(ahu.EntityId))
                {
                    mcServiceAhus.Remove(ahu);
                }
            }
            // A space is kept if any remaining AHU lists its EntityId in ServiceAreaSpaceIds. With
            // ahuIds "A1", where A1 serves S1 and S2 and A2 serves S3, only S1 and S2 stay. If no
            // AHU id matches, every space is removed.
            List<McSpace> spaceList = new List<McSpace>(mcSpaces);
            foreach (var space in spaceList)
            {
                if (!mcServiceAhus.Any(ahu => ahu.ServiceAreaSpaceIds.Contains(space.EntityId)))
                {
                    mcSpaces.Remove(space);
                }
            }

            var spacesJson = JsonConvert.SerializeObject(mcSpaces, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            File.WriteAllText(Path.Combine(saveFilePath, designModelId + "_spaces.json"), spacesJson);

            var storeysResult = new OperationResult();
            if (!mc3Service.GetStoreysFromDesignModel(designModelId, out List<McBuildingStorey> mcBuildingStoreys, revisionNumber, storeysResult))
            {
                return "";
            }

            // Every storey of the revision is written here, with no filter.
            var storeysJson = JsonConvert.SerializeObject(mcBuildingStoreys, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            File.WriteAllText(Path.Combine(saveFilePath, designModelId + "_stories.json"), storeysJson);

            return "Ok";
        }

        /// <summary>
        /// Appends without checking for duplicates and always returns true; exportSpaceData calls
        /// deleteSavedTransaction first, so each model keeps at most one entry.
        /// </summary>
        private static bool addSavedTransaction(string designModelId, string transactionID)
        {
            List<string> savedTransaction = new List<string> { designModelId, transactionID };
            savedTransactions.Add(savedTransaction);

            return true;
        }

        /// <summary>
        /// Returns the transaction id of the first entry for the model, or "" when none is stored.
        /// </summary>
        private static string getSavedTransaction(string designModelId)
        {
            foreach (var savedTransaction in savedTransactions)
            {
                if (savedTransaction[0] == designModelId)
                {
                    return savedTransaction[1];
                }
            }

            return "";
        }

        /// <summary>
        /// Removes every entry for the model, iterating over a copy so that removal is allowed; it
        /// always returns true.
        /// </summary>
        private static bool deleteSavedTransaction(string designModelId)
        {
            foreach (var savedTransaction in new List<List<string>>(savedTransactions))
            {
                if (savedTransaction[0] == designModelId)
                {
                    savedTransactions.Remove(savedTransaction);
                }
            }

            return true;
        }

        /// <summary>
        /// Writes property sets for one space (spaceDataId) inside a transaction on the design
        /// model. spaceDataType 0 starts the transaction, other values reuse the stored one, and 2
        /// or onlyOneSpace == 1 closes it after the update. Returns "Ok", or "" on failure.
        /// </summary>
        public static string exportSpaceData(string designModelId, string spaceDataId, string esboSpTypeId, long spaceDataType, string revisionDescription, long onlyOneSpace, 
            double PHeatSupplied_W, double PHeatDevs_W, double PHeatLossVent_W, double TSpHeat_C, double qvAirSHeat_ls, 
            double PCoolDevs_W, double PHeatRemoved_W, double TSpCool_C, double qvAirSCool_ls, double PCoolDryVent_W,
            double zRoomSetHeat, double zRoomSetCold, double equipmentM2, double lightsM2, double occupantActivity, double occupantM2)
        {
            var mc3Service = new MC3ApiService(ConfigManager.Instance.MC3ApiUrl, savedSession.GetAccessToken(), ProjectSourceId.REVIT);

            var result = new OperationResult();
            if (spaceDataType == 0)
            {
                // A spaceDataType of 0 opens a new transaction for this design model and stores
                // its id in place of any id stored earlier for the model.
                trID = mc3Service.StartTransaction(designModelId, revisionDescription, false, string.Empty, result);
                // Whatever StartTransaction returns is stored, even null or an empty id; the
                // emptiness check below then returns "".
                deleteSavedTransaction(designModelId);
                addSavedTransaction(designModelId, trID);
            }
            // For any spaceDataType other than 0, the id must come from an earlier call with type
            // 0 for the same model; without one the method returns "".
            trID = getSavedTransaction(designModelId);
            if (string.IsNullOrEmpty(trID))
            {
                return "";
            }

            mc3Service.GetTransactionStatus(designModelId, trID, out var transactionStatus, result);

            McPropertySet mcESBO_HR = null;
            // The heating set is sent only if at least one of its five values is at least 1e-8.
            // With all five at 0, or negative, it is left out. With TSpHeat_C 21 and the rest 0,
            // all five are sent, including the zeros.
            if (PHeatSupplied_W >= 0.00000001 || PHeatDevs_W >= 0.00000001 || PHeatLossVent_W >= 0.00000001 || TSpHeat_C >= 0.00000001 || qvAirSHeat_ls >= 0.00000001)
            {
                mcESBO_HR = new McPropertySet()
                {
                    PSetId = "ESBO_HR",
                    DcId = "EGY",
                    Sts = "I",
                    Props = new List<McProperty>
                    {
                        new McProperty()
                        {
                            Id = "PHeatDevs_W",
                            V = PHeatDevs_W,
                        },
                        new McProperty()
                        {
                            Id = "PHeatSupplied_W",
                            V = PHeatSupplied_W,
                        },
                        new McProperty()
                        {
                            Id = "TSpHeat_C",
                            V = TSpHeat_C,
                        },
                        new McProperty()
                        {
                            Id = "qvAirSHeat_ls",
                            V = qvAirSHeat_ls,
                        },
                        new McProperty()
                        {
                            Id = "PHeatLossVent_W",
                            V = PHeatLossVent_W,
                        },
                    }
                };
            }

            McPropertySet mcESBO_CR = null;
            // The cooling set follows the same rule: it is included only when at least one of its
            // five inputs is at least 1e-8.
            if (PCoolDevs_W >= 0.00000001 || PHeatRemoved_W >= 0.00000001 || TSpCool_C >= 0.00000001 || qvAirSCool_ls >= 0.00000001 || PCoolDryVent_W >= 0.00000001)
            {
                mcESBO_CR = new McPropertySet()
                {
                    PSetId = "ESBO_CR",
                    DcId = "EGY",
                    Sts = "I",
                    Props = new List<McProperty>
                    {
                        new McProperty()
                        {
                            Id = "PCoolDevs_W",
                            V = PCoolDevs_W,
                        },
                        new McProperty()
                        {
                            Id = "PHeatRemoved_W",
                            V = PHeatRemoved_W,
                        },
                        new McProperty()
                        {
                            Id = "TSpCool_C",
                            V = TSpCool_C,
                        },
                        new McProperty()
                        {
                            Id = "qvAirSCool_ls",
                            V = qvAirSCool_ls
                        },
                        new McProperty()
                        {
                            Id = "PCoolDryVent_W",
                            V = PCoolDryVent_W
                        },
                    }
                };
            }

            McPropertySet mcHeating = new McPropertySet()
            {
                PSetId = "1414",
                DcId = "EGY",
                Props = new List<McProperty>
                {
                    new McProperty()
                    {
                        Id = "TDHeat_C",
                        V = zRoomSetHeat,
                        Sts = "L"
                    }
                }
            };

            McPropertySet mcCooling = new McPropertySet()
            {
                PSetId = "1412",
                DcId = "EGY",
                Props = new List<McProperty>
                {
                    new McProperty()
                    {
                        Id = "TDCool_C",
                        V = zRoomSetCold,
                        Sts = "L"
                    }
                }
            };

            McPropertySet mcEquipLights = new McPropertySet()
            {
                PSetId = "1416",
                DcId = "EGY",
                Props = new List<McProperty>
                {
                    new McProperty()
                    {
                        Id = "QhEquip_W_m2",
                        V = equipmentM2,
                        Sts = "L"
                    },
                    new McProperty()
                    {
                        Id = "QhLight_W_m2",
                        V = lightsM2,
                        Sts = "L"
                    }
                }
            };

            McPropertySet mcOccupants = new McPropertySet()
            {
                PSetId = "1408",
                DcId = "EGY",
                Props = new List<McProperty>
                {
                    new McProperty()
                    {
                        Id = "actLevel_met",
                        V = occupantActivity,
                        Sts = "L"
                    },
                    new McProperty()
                    {
                        Id = "Afloor_m2_pers",
                        V = occupantM2,
                        Sts = "L"
                    }
                }
            };

            // The update always carries the ESBO_SS set with the space type id. The heating and
            // cooling sets are appended after it, in that order, when they were built.
            var spaceExportData = new SpaceUpdateData();
            spaceExportData.EntityId = spaceDataId;
            spaceExportData.Psets = new List<McPropertySet>
            {
                new McPropertySet()
                {
                    PSetId = "ESBO_SS",
                    DcId = "EGY",
                    Sts = "I",
                    Props = new List<McProperty>
                    {
                        new McProperty()
                        {
                            // An empty esboSpTypeId is sent as null rather than as an empty
                            // string.
                            Id = "esboSpTypeId",
                            V = (esboSpTypeId.Equals("")) ? null : esboSpTypeId
                        }
                    }
                }
            };

            if (mcESBO_HR != null)
            {
                spaceExportData.Psets.Add(mcESBO_HR);
            }
            if (mcESBO_CR != null)
            {
                spaceExportData.Psets.Add(mcESBO_CR);
            }

            var updateData = new List<Object> { spaceExportData };

            // If the update fails, the transaction is ended and forgotten, so the next call for
            // this model must start again with spaceDataType 0.
            if (!mc3Service.UpdateEntities(designModelId, trID, updateData, out var updatedTransactionItems, result))
            {
                mc3Service.EndTransaction(designModelId, trID, result);
                deleteSavedTransaction(designModelId);

                return "";
            }

            // The transaction closes after the last space of a batch (type 2), or right away when
            // onlyOneSpace is 1, which also covers a single call of type 0.
            if (spaceDataType == 2 || onlyOneSpace == 1)
            {
                // The stored id is dropped whether EndTransaction succeeds or fails, so a failed
                // end cannot be retried through this method.
                if (!mc3Service.EndTransaction(designModelId, trID, result))
                {
                    deleteSavedTransaction(designModelId);
                    return "";
                }
                deleteSavedTransaction(designModelId);
            }

            return "Ok";
        }

        /// <summary>
        /// Builds the auth client for magiCadLogin, requesting the openid, profile and email scopes
        /// and two connector-specific scopes.
        /// </summary>
        private static ConnectorAuthClient GetAuthClient()
        {
            return new ConnectorAuthClient(
                "YOUR_CLIENT_ID",
                new[] { "openid", "profile", "email", "magicad.projectonline", "magicad.mc3.revitconnector" });
        }
    }
}
