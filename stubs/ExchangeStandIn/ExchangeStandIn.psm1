# Stand-in for Exchange Server remote PowerShell (New-PSSession -ConfigurationName Microsoft.Exchange, Import-PSSession)
# and Exchange Online (ExchangeOnlineManagement's Connect-ExchangeOnline): the real command and property names, answers
# computed from the data file (re-read on every call). Import-Module ExchangeStandIn.psm1 -ArgumentList <exchange-data.json>
param([string]$DataPath)
if (-not $DataPath) { $DataPath = Join-Path $PSScriptRoot 'exchange-data.json' }
$script:DataPath = (Resolve-Path -LiteralPath $DataPath).Path
$script:Conn = $null
$script:SessionId = 0
$script:Inv = [cultureinfo]::InvariantCulture

function Data { Get-Content -LiteralPath $script:DataPath -Raw | ConvertFrom-Json }
function Fail([string]$Message, [string]$Id = 'StandInError', [string]$Category = 'NotSpecified', [type]$Type = [InvalidOperationException]) {
    throw [Management.Automation.ErrorRecord]::new($Type::new($Message), $Id, $Category, $null)
}
function G([string]$s) { [guid]::new([Security.Cryptography.MD5]::HashData([Text.Encoding]::UTF8.GetBytes($s))) }
function Size([double]$b) {
    $u = 'B', 'KB', 'MB', 'GB', 'TB'; $v = $b; $i = 0
    while ($v -ge 1024 -and $i -lt 4) { $v /= 1024; $i++ }
    '{0} {1} ({2} bytes)' -f [math]::Round($v, 3).ToString($script:Inv), $u[$i], ([long]$b).ToString('N0', $script:Inv)
}
function Take($Items, [string]$ResultSize) { if ($ResultSize -eq 'Unlimited') { $Items } else { $Items | Select-Object -First ([int]$ResultSize) } }
function Hit($x, [string]$Id) {
    [bool](@($x.Identity, $x.Name, $x.Alias, $x.DisplayName, $x.PrimarySmtpAddress, $x.UserPrincipalName, $x.DistinguishedName,
            "$($x.Guid)", "$($x.ExchangeGuid)", $x.ExternalDirectoryObjectId) -like $Id)
}

# The organisation of this runspace's session; $Kind limits a command to Exchange Server ('OnPrem') or Online ('Tenants').
function Org([string]$Cmd, [string]$Kind) {
    $c = $script:Conn
    if (-not $c) { Fail "No Exchange session is connected in this runspace. Run Import-PSSession with an Exchange Server session, or Connect-ExchangeOnline, before running $Cmd." 'NotConnected' 'ConnectionError' }
    if ($Kind -and $c.Kind -ne $Kind) {
        Fail "The term '$Cmd' is not recognized as a name of a cmdlet, function, script file, or executable program.`nCheck the spelling of the name, or if a path was included, verify that the path is correct and try again." 'CommandNotFoundException' 'ObjectNotFound' ([Management.Automation.CommandNotFoundException])
    }
    $o = (Data).($c.Kind) | Where-Object Name -eq $c.Org
    if (-not $o) { Fail "The organization '$($c.Org)' couldn't be found." 'ManagementObjectNotFoundException' 'ObjectNotFound' }
    $o
}
# The domain controller a command uses: the given one (must answer) or the first one that answers.
function Dc($o, [string]$Name) {
    if (-not $Name) { return ($o.DomainControllers | Where-Object Reachable | Select-Object -First 1).Fqdn }
    $d = $o.DomainControllers | Where-Object { $Name -in $_.Name, $_.Fqdn }
    if (-not $d.Reachable) { Fail "An Active Directory error 0x51 occurred when trying to check the suitability of server '$Name'. Error: 'Active directory response: The LDAP server is unavailable.'" 'ADServerSettingsChangeException' 'InvalidArgument' }
    $d.Fqdn
}
function Find($o, [string]$Prop, [string]$Identity, [string]$Dc) {
    $rows = @($o.$Prop | Where-Object { -not $Identity -or (Hit (& "To$Prop" $o $_) $Identity) })
    if ($Identity -and -not $rows) {
        Write-Error -Message "The operation couldn't be performed because object '$Identity' couldn't be found on '$(if ($Dc) { $Dc } else { Dc $o })'." -Category ObjectNotFound -ErrorId 'ManagementObjectNotFoundException'
    }
    $rows
}
function Internal($o, [string]$Address) { ($Address -split '@')[-1] -in $o.AcceptedDomains }
function Addr($o, [string]$Ref) { if ($Ref -like '*@*') { $Ref } else { "$Ref@$($o.AcceptedDomains[0])" } }
function Ou($o, $Row) {
    if ($o.TenantId) { "EURPR04A001.PROD.OUTLOOK.COM/Microsoft Exchange Hosted Organizations/$($o.Name)" } else { "$($o.Domain)/$(if ($Row.OU) { $Row.OU } else { 'Users' })" }
}
function Dn([string]$Ou, [string]$Name) {
    $p = $Ou -split '/'
    (@("CN=$Name") + ($p[($p.Count - 1)..1] | ForEach-Object { "OU=$_" }) + ($p[0] -split '\.' | ForEach-Object { "DC=$_" })) -join ','
}
function Named($o, $Row, [string]$Name, [string]$Type) {
    $ou = Ou $o $Row; $smtp = Addr $o $Row.Alias
    [pscustomobject]@{
        Identity = if ($o.TenantId) { $Name } else { "$ou/$Name" }; Name = $Name; Alias = $Row.Alias; DisplayName = $Row.Name
        PrimarySmtpAddress = $smtp; EmailAddresses = @("SMTP:$smtp"); RecipientType = $Type; RecipientTypeDetails = $Type
        OrganizationalUnit = $ou; DistinguishedName = Dn $ou $Name; Guid = G "$($o.Name)/$($Row.Alias)"
        ExternalDirectoryObjectId = if ($o.TenantId) { "$(G "aad/$($o.Name)/$($Row.Alias)")" } else { '' }
        WhenCreated = [datetime]$Row.Created; WhenCreatedUTC = ([datetime]$Row.Created).ToUniversalTime()
    }
}
function ToMailboxes($o, $m) {
    $x = Named $o $m $(if ($o.TenantId) { $m.Alias } else { $m.Name }) 'UserMailbox'
    if ($m.Type) { $x.RecipientTypeDetails = $m.Type }
    $x | Add-Member -PassThru -NotePropertyMembers ([ordered]@{
        UserPrincipalName = $x.PrimarySmtpAddress; SamAccountName = if ($o.TenantId) { '' } else { $m.Alias }
        Database = $m.Db; ServerName = "$(($o.Servers | Where-Object { $_.Databases -contains $m.Db }).Name)".ToLowerInvariant()
        ExchangeGuid = G "mailbox/$($o.Name)/$($m.Alias)"
    })
}
function ToDistributionGroups($o, $g) {
    $t = if ($g.Security) { 'MailUniversalSecurityGroup' } else { 'MailUniversalDistributionGroup' }
    Named $o $g $g.Name $t | Add-Member -PassThru -NotePropertyMembers ([ordered]@{
        GroupType = if ($g.Security) { 'Universal, SecurityEnabled' } else { 'Universal' }
        ManagedBy = @($g.Owner | ForEach-Object { (Member $o $_).Identity }); MemberJoinRestriction = 'Closed'
    })
}
function ToUnifiedGroups($o, $g) {
    Named $o $g $g.Alias 'GroupMailbox' | Add-Member -PassThru -NotePropertyMembers ([ordered]@{
        AccessType = $g.Access; ManagedBy = @($g.Owners | ForEach-Object { (Member $o $_).Identity })
        GroupMemberCount = @($g.Members).Count; GroupExternalMemberCount = @($g.Members | Where-Object { -not (Internal $o (Addr $o $_)) }).Count
        SharePointSiteUrl = "https://$($o.Name.Split('.')[0]).sharepoint.com/sites/$($g.Alias)"
    })
}
function Member($o, [string]$Ref) {
    if ($m = $o.Mailboxes | Where-Object Alias -eq $Ref) { $x = ToMailboxes $o $m }
    elseif ($g = $o.DistributionGroups | Where-Object Alias -eq $Ref) { $x = ToDistributionGroups $o $g }
    else { $x = [pscustomobject]@{ Identity = $Ref; Name = $Ref.Split('@')[0]; Alias = $Ref.Split('@')[0]; DisplayName = $Ref; PrimarySmtpAddress = $Ref; RecipientType = 'MailContact'; RecipientTypeDetails = 'MailContact'; Guid = G "contact/$Ref" } }
    $x | Select-Object Identity, Name, Alias, DisplayName, PrimarySmtpAddress, RecipientType, RecipientTypeDetails, Guid
}
function Stats($o, $m) {
    $x = ToMailboxes $o $m
    [pscustomobject]@{
        DisplayName = $m.Name; MailboxGuid = $x.ExchangeGuid; Database = $m.Db; ServerName = $x.ServerName; MailboxTypeDetail = $x.RecipientTypeDetails
        ItemCount = [long]$m.Items; DeletedItemCount = [long]$m.DelItems
        TotalItemSize = Size ([long]($m.MB * 1MB)); TotalDeletedItemSize = Size ([long]($m.DelMB * 1MB))
        LastLogonTime = if ($null -ne $m.Logon) { (Get-Date).AddDays( - $m.Logon) } else { $null }
    }
}
function MailboxQuery($o, [string]$Identity, [string]$ResultSize, [string[]]$Types, [string]$Dc) {
    $types = $Types -split ',' | ForEach-Object Trim
    $rows = Find $o Mailboxes $Identity $Dc | Where-Object { -not $types -or $(if ($_.Type) { $_.Type } else { 'UserMailbox' }) -in $types }
    Take $rows $ResultSize | ForEach-Object { ToMailboxes $o $_ }
}
# Recipients after distribution-list and group expansion.
function Expand($o, [string[]]$To) {
    $(foreach ($a in $To) {
        $g = @($o.DistributionGroups) + @($o.UnifiedGroups) | Where-Object { $_ -and (Addr $o $_.Alias) -eq $a }
        if ($g) { Expand $o @($g.Members | ForEach-Object { Addr $o $_ }) } else { $a }
    }) | Select-Object -Unique
}
function MessageId($o, $m) { "<$((G "$($o.Name)|$($m.H)|$($m.From)|$($m.Subject)").ToString('N'))@$($o.AcceptedDomains[0])>" }

# ---- Exchange Server session ----
function New-PSSessionOption {
    [CmdletBinding()]
    param([switch]$SkipCACheck, [switch]$SkipCNCheck, [switch]$SkipRevocationCheck, [int]$OpenTimeout, [int]$OperationTimeout, [int]$IdleTimeout, [int]$CancelTimeout)
    $opt = [Management.Automation.Remoting.PSSessionOption]::new()
    $opt.SkipCACheck = $SkipCACheck; $opt.SkipCNCheck = $SkipCNCheck; $opt.SkipRevocationCheck = $SkipRevocationCheck
    foreach ($n in 'OpenTimeout', 'OperationTimeout', 'IdleTimeout', 'CancelTimeout') { if ($PSBoundParameters.ContainsKey($n)) { $opt.$n = [timespan]::FromMilliseconds($PSBoundParameters[$n]) } }
    $opt
}

function New-PSSession {
    [CmdletBinding()]
    param([string]$ConfigurationName, [Parameter(Mandatory)][uri]$ConnectionUri, [pscredential]$Credential, [string]$Authentication = 'Default',
        $SessionOption, [switch]$AllowRedirection, [string]$Name)
    $h = $ConnectionUri.Host
    $pre = "Connecting to remote server $h failed with the following error message : "; $post = ' For more information, see the about_Remote_Troubleshooting Help topic.'
    $T = [Management.Automation.Remoting.PSRemotingTransportException]
    $o = (Data).OnPrem | Where-Object { $_.Servers | Where-Object { $h -in $_.Name, $_.Fqdn, $_.IpAddress } } | Select-Object -First 1
    $srv = $o.Servers | Where-Object { $h -in $_.Name, $_.Fqdn, $_.IpAddress }
    if (-not $srv) { Fail "${pre}WinRM cannot process the request. The following error occurred while using Kerberos authentication: Cannot find the computer $h. Verify that the computer exists on the network and that the name provided is spelled correctly.$post" 'NetworkPathNotFound,PSSessionOpenFailed' 'OpenError' $T }
    if ($Authentication -notin 'Default', 'Kerberos', 'Negotiate') { Fail "${pre}The WinRM client cannot process the request. The authentication mechanism requested by the client is not supported by the server or unencrypted traffic is disabled in the service configuration.$post" 'AccessDenied,PSSessionOpenFailed' 'OpenError' $T }
    if ($ConnectionUri.AbsolutePath.TrimEnd('/') -ne '/PowerShell') { Fail "${pre}The WinRM client received an HTTP status code of 404 from the remote WS-Management service.$post" 'WinRMOperationFailed,PSSessionOpenFailed' 'OpenError' $T }
    if ($ConnectionUri.Scheme -eq 'https') {
        $e = @(if (-not $srv.CertificateTrusted -and -not $SessionOption.SkipCACheck) { 'The SSL certificate is signed by an unknown certificate authority.' }
            if ($h -ne $srv.Fqdn -and -not $SessionOption.SkipCNCheck) { 'The SSL certificate contains a common name (CN) that does not match the hostname.' })
        if ($e) { Fail "${pre}The server certificate on the destination computer (${h}:443) has the following errors: $($e -join ' ')$post" 'ServerCertificateInvalid,PSSessionOpenFailed' 'OpenError' $T }
    }
    if ($ConfigurationName -ne 'Microsoft.Exchange') { Fail "${pre}The WS-Management service cannot process the request. Cannot find the $ConfigurationName session configuration in the WSMan: drive on the $($srv.Name) computer.$post" 'InvalidResourceUri,PSSessionOpenFailed' 'OpenError' $T }
    $u = "$($Credential.UserName)"
    $sam = if ($u -match '^(.+)\\(.+)$' -and $Matches[1] -in $o.Name, $o.Domain) { $Matches[2] } elseif ($u -match '^(.+)@(.+)$' -and $Matches[2] -in @($o.Domain) + $o.AcceptedDomains) { $Matches[1] }
    $acc = $o.Accounts | Where-Object { $sam -and $_.Sam -eq $sam -and $_.Password -ceq $Credential.GetNetworkCredential().Password }
    if (-not $acc) { Fail "${pre}Access is denied.$post" 'AccessDenied,PSSessionOpenFailed' 'OpenError' $T }
    if (-not $acc.Roles) { Fail "Processing data from remote server $h failed with the following error message : The user `"$u`" isn't assigned to any management roles.$post" 'AccessDenied,PSSessionStateBroken' 'OpenError' $T }
    $id = ++$script:SessionId
    [pscustomobject]@{ Id = $id; Name = if ($Name) { $Name } else { "WinRM$id" }; ComputerName = $h; ComputerType = 'RemoteMachine'; State = 'Opened'
        ConfigurationName = $ConfigurationName; Availability = 'Available'; Organization = $o.Name; UserName = $u }
}

function Import-PSSession {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)]$Session, [switch]$DisableNameChecking, [switch]$AllowClobber)
    if (-not $Session.Organization -or $Session.State -ne 'Opened') { Fail "Import-PSSession cannot use the session '$($Session.Name)': its state is '$($Session.State)', not 'Opened'." 'InvalidSessionState' 'InvalidArgument' }
    $script:Conn = @{ Kind = 'OnPrem'; Org = $Session.Organization; SessionId = $Session.Id }
    [pscustomobject]@{ ModuleType = 'Script'; Version = [version]'1.0'; Name = "tmp_$((G "$($Session.Id)|$(Get-Date -Format o)").ToString('N').Substring(0, 8)).$($Session.Id)"
        Description = "Implicit remoting for http://$($Session.ComputerName)/PowerShell/" }
}

function Remove-PSSession {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0, ValueFromPipeline)]$Session)
    process {
        foreach ($s in $Session) {
            $s.State = 'Closed'
            if ($script:Conn.Kind -eq 'OnPrem' -and $script:Conn.SessionId -eq $s.Id) { $script:Conn = $null }
        }
    }
}

# ---- Exchange Online session ----
function Connect-ExchangeOnline {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$AppId, [Parameter(Mandatory)][string]$Organization, [string]$CertificateFilePath, [securestring]$CertificatePassword,
        [Security.Cryptography.X509Certificates.X509Certificate2]$Certificate, [switch]$ShowBanner, [switch]$ShowProgress)
    $cert = $Certificate
    if (-not $cert) {
        if (-not $CertificateFilePath) { Fail 'Specify -CertificateFilePath or -Certificate for app-only authentication.' 'CertificateMissing' 'InvalidArgument' }
        $path = $ExecutionContext.SessionState.Path.GetUnresolvedProviderPathFromPSPath($CertificateFilePath)
        if (-not (Test-Path -LiteralPath $path -PathType Leaf)) { Fail "Cannot find path '$path' because it does not exist." 'PathNotFound' 'ObjectNotFound' ([Management.Automation.ItemNotFoundException]) }
        try { $cert = if ($CertificatePassword) { [Security.Cryptography.X509Certificates.X509Certificate2]::new($path, $CertificatePassword) } else { [Security.Cryptography.X509Certificates.X509Certificate2]::new($path) } }
        catch { Fail $_.Exception.GetBaseException().Message 'CertificateLoadFailed' 'InvalidArgument' ([Security.Cryptography.CryptographicException]) }
    }
    if (-not $cert.HasPrivateKey) { Fail "The certificate '$($cert.Thumbprint)' has no private key; app-only authentication needs the certificate with its private key (.pfx)." 'CertificateWithoutPrivateKey' 'InvalidArgument' }
    $t = (Data).Tenants | Where-Object { $Organization -in @($_.Name, $_.TenantId) + $_.AcceptedDomains } | Select-Object -First 1
    if (-not $t) { Fail "AADSTS90002: Tenant '$Organization' not found. Check to make sure you have the correct tenant ID and are signing into the correct cloud. Check with your subscription administrator, this may happen if there are no active subscriptions for the tenant." 'AADSTS90002' 'AuthenticationError' }
    $app = $t.Apps | Where-Object AppId -eq $AppId
    if (-not $app) { Fail "AADSTS700016: Application with identifier '$AppId' was not found in the directory '$($t.Name)'. This can happen if the application has not been installed by the administrator of the tenant or consented to by any user in the tenant. You may have sent your authentication request to the wrong tenant." 'AADSTS700016' 'AuthenticationError' }
    $tp = $cert.Thumbprint
    if ((@($app.CertificateThumbprints) -replace '[^0-9A-Fa-f]') -notcontains $tp) { Fail "AADSTS700027: The certificate with identifier used to sign the client assertion is not registered on application. [Reason - The key was not found., Thumbprint of key used by client: '$tp', Please visit the Azure Portal, Graph Explorer or directly use MS Graph to see configured keys for app Id '$AppId'.]" 'AADSTS700027' 'AuthenticationError' }
    if ($cert.NotAfter -lt (Get-Date) -or $cert.NotBefore -gt (Get-Date)) { Fail "AADSTS700027: Client assertion contains an invalid signature. [Reason - The key used is expired., Thumbprint of key used by client: '$tp', Found key 'Start=$($cert.NotBefore.ToString('o')), End=$($cert.NotAfter.ToString('o'))']" 'AADSTS700027' 'AuthenticationError' }
    $script:Conn = @{ Kind = 'Tenants'; Org = $t.Name; AppId = $AppId }
}

function Disconnect-ExchangeOnline {
    [CmdletBinding(SupportsShouldProcess)]
    param()
    if ($script:Conn.Kind -eq 'Tenants') { $script:Conn = $null }
}

# ---- Exchange Server commands ----
function Get-ExchangeServer {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Identity, [switch]$Status, [string]$DomainController)
    $o = Org $MyInvocation.MyCommand.Name 'OnPrem'; $dc = Dc $o $DomainController
    $s = @($o.Servers | Where-Object { -not $Identity -or @($_.Name, $_.Fqdn) -like $Identity })
    if (-not $s) { Write-Error -Message "The operation couldn't be performed because object '$Identity' couldn't be found on '$dc'." -Category ObjectNotFound -ErrorId 'ManagementObjectNotFoundException' }
    foreach ($x in $s) {
        $r = [pscustomobject]@{ Identity = $x.Name; Name = $x.Name; Fqdn = $x.Fqdn; Domain = $o.Domain; Edition = $x.Edition; AdminDisplayVersion = $x.AdminDisplayVersion
            ServerRole = 'Mailbox'; IsMailboxServer = $true; Site = $x.Site }
        if ($Status) {
            $up = @(($o.DomainControllers | Where-Object Reachable).Fqdn)
            $r | Add-Member -NotePropertyMembers ([ordered]@{ CurrentDomainControllers = $up; CurrentGlobalCatalogs = $up; CurrentConfigDomainController = $up[0] })
        }
        $r
    }
}

function Get-DomainController {
    [CmdletBinding()]
    param()
    $o = Org $MyInvocation.MyCommand.Name 'OnPrem'
    $o.DomainControllers | ForEach-Object { [pscustomobject]@{ Name = $_.Name; DnsHostName = $_.Fqdn; ADSite = $_.Site; Domain = $o.Domain; Forest = $o.Domain } }
}

function Get-ADServerSettings {
    [CmdletBinding()]
    param()
    $o = Org $MyInvocation.MyCommand.Name 'OnPrem'; $dc = Dc $o
    [pscustomobject]@{ DefaultConfigurationDomainController = $dc; DefaultGlobalCatalog = $dc; DefaultPreferredDomainControllers = @(); RecipientViewRoot = $o.Domain; ViewEntireForest = $false }
}

function Get-MessageTrackingLog {
    [CmdletBinding()]
    param([datetime]$Start, [datetime]$End, [string]$ResultSize = '1000', [string]$EventId, [string]$Sender)
    $o = Org $MyInvocation.MyCommand.Name 'OnPrem'; $now = Get-Date; $srv = $o.Servers[0].Name
    $rows = foreach ($m in $o.Messages) {
        $t = $now.AddHours( - $m.H); $in = Internal $o $m.From; $ok = $m.Status -eq 'Delivered'
        $to = @(Expand $o $m.To); $loc = @($to | Where-Object { Internal $o $_ }); $ext = @($to | Where-Object { -not (Internal $o $_) })
        $ev = @(, @($t, 'RECEIVE', $(if ($in) { 'STOREDRIVER' } else { 'SMTP' }), @($m.To)))
        if ($loc) { $ev += , @($t.AddSeconds(2), $(if ($ok) { 'DELIVER' } else { 'FAIL' }), $(if ($ok) { 'STOREDRIVER' } else { 'ROUTING' }), $loc) }
        if ($ext) { $ev += , @($t.AddSeconds(3), $(if ($ok) { 'SEND' } else { 'FAIL' }), 'SMTP', $ext) }
        foreach ($e in $ev) {
            [pscustomobject]@{ Timestamp = $e[0]; EventId = $e[1]; Source = $e[2]; Sender = $m.From; Recipients = [string[]]$e[3]; RecipientCount = $e[3].Count
                MessageSubject = $m.Subject; TotalBytes = [long]($m.KB * 1KB); MessageId = MessageId $o $m; ServerHostname = $srv
                Directionality = if ($in) { 'Originating' } else { 'Incoming' } }
        }
    }
    $rows = $rows | Where-Object { (-not $Start -or $_.Timestamp -ge $Start) -and (-not $End -or $_.Timestamp -le $End) -and
        (-not $EventId -or $_.EventId -eq $EventId) -and (-not $Sender -or $_.Sender -like $Sender) } | Sort-Object Timestamp
    Take $rows $ResultSize
}

# ---- Commands of both (Exchange Server and Exchange Online) ----
function Get-OrganizationConfig {
    [CmdletBinding()]
    param()
    $o = Org $MyInvocation.MyCommand.Name
    [pscustomobject]@{ Identity = $o.Name; Name = $o.Name; DisplayName = $o.Name.Split('.')[0]; Guid = G "org/$($o.Name)"; IsDehydrated = $false }
}

function Get-Mailbox {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Identity, [string]$ResultSize = '1000', [string[]]$RecipientTypeDetails, [string]$DomainController)
    $o = Org $MyInvocation.MyCommand.Name
    MailboxQuery $o $Identity $ResultSize $RecipientTypeDetails (Dc $o $DomainController)
}

function Get-MailboxStatistics {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0, ValueFromPipeline, ValueFromPipelineByPropertyName)][string]$Identity, [string]$DomainController)
    begin { $o = Org $MyInvocation.MyCommand.Name; $dc = Dc $o $DomainController }
    process { Find $o Mailboxes $Identity $dc | ForEach-Object { Stats $o $_ } }
}

function Get-DistributionGroup {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Identity, [string]$ResultSize = '1000', [string]$DomainController)
    $o = Org $MyInvocation.MyCommand.Name; $dc = Dc $o $DomainController
    Take (Find $o DistributionGroups $Identity $dc) $ResultSize | ForEach-Object { ToDistributionGroups $o $_ }
}

function Get-DistributionGroupMember {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0, ValueFromPipeline, ValueFromPipelineByPropertyName)][string]$Identity, [string]$ResultSize = '1000')
    begin { $o = Org $MyInvocation.MyCommand.Name }
    process { Take @(Find $o DistributionGroups $Identity | ForEach-Object { $_.Members } | ForEach-Object { Member $o $_ }) $ResultSize }
}

# ---- Exchange Online commands ----
function Get-EXOMailbox {
    [CmdletBinding()]
    param([Parameter(Position = 0, ValueFromPipelineByPropertyName)][string]$Identity, [string]$ResultSize = '1000', [string[]]$RecipientTypeDetails,
        [string[]]$Properties, [string[]]$PropertySets)
    process { $o = Org $MyInvocation.MyCommand.Name 'Tenants'; MailboxQuery $o $Identity $ResultSize $RecipientTypeDetails }
}

function Get-EXOMailboxStatistics {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0, ValueFromPipeline, ValueFromPipelineByPropertyName)][string]$Identity, [string[]]$Properties, [string[]]$PropertySets)
    begin { $o = Org $MyInvocation.MyCommand.Name 'Tenants' }
    process { Find $o Mailboxes $Identity | ForEach-Object { Stats $o $_ } }
}

function Get-UnifiedGroup {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Identity, [string]$ResultSize = '1000')
    $o = Org $MyInvocation.MyCommand.Name 'Tenants'
    Take (Find $o UnifiedGroups $Identity) $ResultSize | ForEach-Object { ToUnifiedGroups $o $_ }
}

function Get-MessageTraceV2 {
    [CmdletBinding()]
    param([datetime]$StartDate, [datetime]$EndDate, [string]$ResultSize = '1000', [string]$SenderAddress, [string]$RecipientAddress)
    $o = Org $MyInvocation.MyCommand.Name 'Tenants'; $now = [datetime]::UtcNow
    $e = if ($PSBoundParameters.ContainsKey('EndDate')) { $EndDate.ToUniversalTime() } else { $now }
    $s = if ($PSBoundParameters.ContainsKey('StartDate')) { $StartDate.ToUniversalTime() } else { $e.AddHours(-48) }
    if ($s -gt $e) { Fail 'Invalid StartDate value. The StartDate should be earlier than the EndDate.' 'InvalidStartDate' 'InvalidArgument' }
    if ($s -lt $now.AddDays(-90)) { Fail "Invalid StartDate value. The StartDate can't be older than 90 days from today." 'InvalidStartDate' 'InvalidArgument' }
    $rows = foreach ($m in $o.Messages) {
        $t = $now.AddHours( - $m.H); $id = MessageId $o $m
        foreach ($r in Expand $o $m.To) {
            [pscustomobject]@{ Received = $t; SenderAddress = $m.From; RecipientAddress = $r; Subject = $m.Subject; Status = $m.Status
                Size = [long]($m.KB * 1KB); MessageId = $id; MessageTraceId = G "$id|$r" }
        }
    }
    $rows = $rows | Where-Object { $_.Received -ge $s -and $_.Received -le $e -and (-not $SenderAddress -or $_.SenderAddress -like $SenderAddress) -and
        (-not $RecipientAddress -or $_.RecipientAddress -like $RecipientAddress) } | Sort-Object Received -Descending
    Take $rows $ResultSize
}

Export-ModuleMember -Function '*-*'
