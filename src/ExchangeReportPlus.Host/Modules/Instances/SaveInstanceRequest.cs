namespace ExchangeReportPlus.Modules.Instances;

/// <summary>The instance form's values; secrets are plain text, and blank ones keep the stored value on edit.</summary>
public sealed record SaveInstanceRequest(string Name, string Type, OnPremFormData? OnPrem, ExchangeOnlineFormData? ExchangeOnline);

public sealed record OnPremFormData(string RemotePowerShellHost, string DomainController, string Username, string Password,
    bool UseSecureConnection, string RootOu);

public sealed record ExchangeOnlineFormData(string TenantName, string ClientId, string CertificatePath, string CertificatePassword);
