# Stands in for a report script of the report registry: Exchange Online mailbox sizes (Get-EXOMailbox + Get-EXOMailboxStatistics).
param($MaxResults)

$limit = if ($MaxResults) { [int]$MaxResults } else { 50 }

Get-EXOMailbox -ResultSize $limit | ForEach-Object {
    $stats = Get-EXOMailboxStatistics -Identity $_.UserPrincipalName
    [pscustomobject]@{
        DisplayName          = $_.DisplayName
        UserPrincipalName    = $_.UserPrincipalName
        RecipientTypeDetails = "$($_.RecipientTypeDetails)"
        TotalItemSize        = "$($stats.TotalItemSize)"
        ItemCount            = $stats.ItemCount
    }
}
