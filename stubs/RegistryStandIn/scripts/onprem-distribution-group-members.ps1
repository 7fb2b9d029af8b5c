# Stands in for a report script of the report registry: On-Prem distribution groups and their members.
param($MaxResults)

$limit = if ($MaxResults) { [int]$MaxResults } else { 100 }

Get-DistributionGroup -ResultSize $limit | ForEach-Object {
    $members = @(Get-DistributionGroupMember -Identity "$($_.PrimarySmtpAddress)")
    [pscustomobject]@{
        DisplayName        = $_.DisplayName
        PrimarySmtpAddress = "$($_.PrimarySmtpAddress)"
        GroupType          = "$($_.GroupType)"
        MemberCount        = $members.Count
        Members            = ($members | ForEach-Object { $_.DisplayName }) -join ', '
        ManagedBy          = ($_.ManagedBy | ForEach-Object { "$_" }) -join ', '
    }
}
