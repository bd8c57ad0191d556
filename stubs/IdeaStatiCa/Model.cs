// Stand-in for IDEA StatiCa's Connection API model: plain behaviour so the helper's code runs here.
using IdeaRS.OpenModel;

namespace IdeaStatiCa.Api.Connection.Model;

/// <summary>A project open in the service, known by its id.</summary>
public class ConProject
{
    public Guid ProjectId { get; set; }
}

/// <summary>What a new project is made from.</summary>
public class ConProjectData
{
    public string Name { get; set; } = "";
    public CountryCode CountryCode { get; set; }
}

/// <summary>One connection of a project.</summary>
public class ConConnection
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}
