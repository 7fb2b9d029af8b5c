# Stands in for a report script of the report registry: On-Prem mailbox sizes (Get-Mailbox + Get-MailboxStatistics).
param($RecipientType, $MaxResults)

$limit = if ($MaxResults) { [int]$MaxResults } else { 50 }
$query = @{ ResultSize = $limit }
if ($RecipientType -and $RecipientType -ne 'All') { $query.RecipientTypeDetails = $RecipientType }

Get-Mailbox @query | ForEach-Object {
    $stats = Get-MailboxStatistics -Identity "$($_.PrimarySmtpAddress)"
    [pscustomobject]@{
        DisplayName          = $_.DisplayName
        PrimarySmtpAddress   = "$($_.PrimarySmtpAddress)"
        RecipientTypeDetails = "$($_.RecipientTypeDetails)"
        TotalItemSize        = "$($stats.TotalItemSize)"
        ItemCount            = $stats.ItemCount
        LastLogonTime        = $stats.LastLogonTime
        Database             = "$($_.Database)"
    }
}
