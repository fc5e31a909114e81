namespace Dalrovan.Core.Plans;

/// <summary>A small named-secret store; Set with null removes the name.</summary>
public interface ISecretStore
{
    string? Get(string name);
    void Set(string name, string? value);
}
