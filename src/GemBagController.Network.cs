/// <summary>
/// The SyncVar properties Mirror's weaver would generate; here the stand-in polls the fields, so
/// a plain get/set is enough.
/// </summary>
public partial class GemBagController
{
    public GameColor Networkcolor { get => color; set => color = value; }
    public bool NetworkhasBag { get => hasBag; set => hasBag = value; }
    public int Networkcapacity { get => capacity; set => capacity = value; }
    public int NetworkhutIndex { get => hutIndex; set => hutIndex = value; }
    public int Networkscore { get => score; set => score = value; }
}
