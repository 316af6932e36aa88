// Stand-in for the GameSense server (SteelSeries Engine), a host program that is not rebuilt here.
// It listens on 127.0.0.1 on a free port, writes that address to coreProps.json under
// $PROGRAMDATA/SteelSeries/SteelSeries Engine 3/, prints each game event as the screen would show
// it (event | title | line1 | line2), and queues every line typed on its standard input as a
// settings message, handed out one per GET /poll_settings.
package main

import (
	"bufio"
	"encoding/json"
	"fmt"
	"net"
	"net/http"
	"os"
	"path/filepath"
)

func main() {
	if os.Getenv("PROGRAMDATA") == "" {
		fmt.Fprintln(os.Stderr, "set PROGRAMDATA to the folder where coreProps.json is to be written")
		os.Exit(1)
	}
	listener, err := net.Listen("tcp", "127.0.0.1:0")
	if err != nil {
		fmt.Fprintln(os.Stderr, err)
		os.Exit(1)
	}
	dir := filepath.Join(os.Getenv("PROGRAMDATA"), "SteelSeries", "SteelSeries Engine 3")
	props, _ := json.Marshal(map[string]string{"address": listener.Addr().String()})
	if err = os.MkdirAll(dir, 0o755); err == nil {
		err = os.WriteFile(filepath.Join(dir, "coreProps.json"), props, 0o644)
	}
	if err != nil {
		fmt.Fprintln(os.Stderr, err)
		os.Exit(1)
	}
	fmt.Println("GameSense stand-in listening on", listener.Addr())

	settings := make(chan string, 64)
	go func() {
		scanner := bufio.NewScanner(os.Stdin)
		for scanner.Scan() {
			settings <- scanner.Text()
		}
	}()

	accept := func(w http.ResponseWriter, r *http.Request) {}
	http.HandleFunc("/game_metadata", accept)
	http.HandleFunc("/bind_game_event", accept)
	http.HandleFunc("/game_event", func(w http.ResponseWriter, r *http.Request) {
		var event struct {
			Event string
			Data  struct {
				Frame struct{ Title, Line1, Line2 string }
			}
		}
		if err := json.NewDecoder(r.Body).Decode(&event); err != nil {
			http.Error(w, err.Error(), http.StatusBadRequest)
			return
		}
		frame := event.Data.Frame
		fmt.Printf("%s | %s | %s | %s\n", event.Event, frame.Title, frame.Line1, frame.Line2)
	})
	http.HandleFunc("/poll_settings", func(w http.ResponseWriter, r *http.Request) {
		select {
		case message := <-settings:
			fmt.Fprint(w, message)
		default:
		}
	})
	fmt.Fprintln(os.Stderr, http.Serve(listener, nil))
	os.Exit(1)
}
