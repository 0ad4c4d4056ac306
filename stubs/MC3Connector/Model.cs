// Replacement for the MC3 connector SDK (not served here): the model types elveNia reads and
// sends, with the ids that chain one call to the next.
using System.Collections.Generic;

namespace MC3.MCConnector.Common.Enums
{
    public enum ProjectSourceId { REVIT }
}

namespace MC3.MCConnector.Common.Utils
{
    /// <summary>
    /// Tells why a service call failed.
    /// </summary>
    public class OperationResult
    {
        public int StatusCode { get; set; }

        public string Message { get; set; }
    }
}

namespace MC3.MCConnector.ApiClient.Model.Common
{
    public interface IMC3Entity
    {
        string EntityType { get; }

        string EntityId { get; }
    }

    public class User
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }

    public class Project
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class DesignModelInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string DisciplineId { get; set; }
    }

    public class Revision
    {
        public int Number { get; set; }
        public string Description { get; set; }
    }

    public class McBuildingStorey : IMC3Entity
    {
        public string EntityType { get; set; }
        public string EntityId { get; set; }
        public string Name { get; set; }
    }

    public class McSpace : IMC3Entity
    {
        public string EntityType { get; set; }
        public string EntityId { get; set; }
        public string Name { get; set; }
        public string StoreyId { get; set; }
    }

    public class McSpaceBoundaryContainerHeader : IMC3Entity
    {
        public string EntityType { get; set; }
        public string EntityId { get; set; }
        public List<string> StoreyIds { get; set; }
    }

    public class McProperty
    {
        public string Id { get; set; }
        public object V { get; set; }
        public string Sts { get; set; }
    }

    public class McPropertySet
    {
        public string PSetId { get; set; }
        public string DcId { get; set; }
        public string Sts { get; set; }
        public List<McProperty> Props { get; set; }
    }

    public class SpaceUpdateData
    {
        public string EntityId { get; set; }
        public List<McPropertySet> Psets { get; set; }
    }
}

namespace MC3.MCConnector.ApiClient.Model.MEP
{
    public class McServiceAhu : MC3.MCConnector.ApiClient.Model.Common.IMC3Entity
    {
        public string EntityType { get; set; }
        public string EntityId { get; set; }
        public string Name { get; set; }
        public List<string> ServiceAreaSpaceIds { get; set; }
    }
}
