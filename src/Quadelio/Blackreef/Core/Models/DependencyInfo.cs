/*
 * Name, author and link of one third-party component, as listed by InfoService.GetDependencyList;
 * the constructor assigns each argument through its property setter.
 */
namespace Quadelio.Blackreef.Core.Models;

public class DependencyInfo
{
    private string _name = string.Empty;

    private string _author = string.Empty;

    private string _link = string.Empty;

    public string Name { get => _name; set => _name = value; }

    public string Author { get => _author; set => _author = value; }

    public string Link { get => _link; set => _link = value; }

    public DependencyInfo(string name, string author, string link)
    {
        Name = name;
        Author = author;
        Link = link;
    }
}
