module sysstatsgo

go 1.19
