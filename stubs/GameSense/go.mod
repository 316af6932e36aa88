module gamesense

go 1.19
