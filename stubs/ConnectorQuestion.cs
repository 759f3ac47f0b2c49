// Stand-in for the host program's ConnectorQuestion, which the host hands in with the questions of a document.
namespace Braravik.Question.Models
{
    public class ConnectorQuestion
    {
        public string TagName { get; set; }
        public string DefaultValue { get; set; }
    }
}
