# Stands in for a report script of the report registry: Exchange Online message trace over a date range (Get-MessageTraceV2).
param($DateRangeFrom, $DateRangeTo, $MaxResults)

# Dates arrive as yyyy-MM-dd; the end day is included.
$end = if ($DateRangeTo) { ([datetime]$DateRangeTo).AddDays(1) } else { Get-Date }
$start = if ($DateRangeFrom) { [datetime]$DateRangeFrom } else { $end.AddDays(-2) }
$limit = if ($MaxResults) { [int]$MaxResults } else { 1000 }

Get-MessageTraceV2 -StartDate $start -EndDate $end -ResultSize $limit | ForEach-Object {
    [pscustomobject]@{
        Received         = $_.Received
        SenderAddress    = $_.SenderAddress
        RecipientAddress = $_.RecipientAddress
        Subject          = $_.Subject
        Status           = "$($_.Status)"
        Size             = $_.Size
        MessageId        = $_.MessageId
    }
}
