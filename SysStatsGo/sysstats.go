// SysStatsGo: SystemStatsOHM's own native library. It sends the screens to the GameSense server
// and asks it for new settings. Built with go build -buildmode=c-shared into SysStatsGo.dll.
package main

// #include <stdlib.h>
import "C"

import (
	"bufio"
	"bytes"
	"encoding/json"
	"fmt"
	"io"
	"net/http"
	"os"
	"path/filepath"
	"strconv"
	"strings"
	"time"
	"unsafe"
)

const game = "SYSTEMSTATSOHM"

// The screen event of each cmd: 0 CPU, 1 GPU, 2 MEM, 3 TEMP.
var events = []string{"CPU", "GPU", "MEM", "TEMP"}

var (
	address    string
	eventValue int
	lastPoll   *C.char
	client     = &http.Client{Timeout: 2 * time.Second}
)

func main() {}

// comsInit reads the server's address from the coreProps.json that it writes under %PROGRAMDATA%.
//
//export comsInit
func comsInit() {
	path := filepath.Join(os.Getenv("PROGRAMDATA"), "SteelSeries", "SteelSeries Engine 3", "coreProps.json")
	var props struct {
		Address string `json:"address"`
	}
	data, err := os.ReadFile(path)
	if err == nil {
		err = json.Unmarshal(data, &props)
	}
	if err != nil {
		fmt.Println("GameSense server not found:", err)
		return
	}
	address = props.Address
}

// call sends one request to the server and gives its body; a failure is written on one line.
func call(method, endpoint string, body interface{}) []byte {
	data, _ := json.Marshal(body)
	req, err := http.NewRequest(method, "http://"+address+endpoint, bytes.NewReader(data))
	var resp *http.Response
	if err == nil {
		req.Header.Set("Content-Type", "application/json")
		resp, err = client.Do(req)
	}
	var reply []byte
	if err == nil {
		defer resp.Body.Close()
		reply, err = io.ReadAll(resp.Body)
		if err == nil && resp.StatusCode != http.StatusOK {
			err = fmt.Errorf("%s %s", resp.Status, strings.TrimSpace(string(reply)))
		}
	}
	if err != nil {
		fmt.Println("GameSense", endpoint+":", err)
		return nil
	}
	return reply
}

type line struct {
	HasText bool   `json:"has-text"`
	Key     string `json:"context-frame-key"`
}

//export gsInit
func gsInit() {
	comsInit()
	call("POST", "/game_metadata", map[string]string{
		"game": game, "game_display_name": "SystemStatsOHM", "developer": "SystemStatsOHM"})
	for _, event := range events {
		call("POST", "/bind_game_event", map[string]interface{}{
			"game": game, "event": event,
			"handlers": []interface{}{map[string]interface{}{
				"device-type": "screened", "zone": "one", "mode": "screen",
				"datas": []interface{}{map[string]interface{}{"lines": []line{
					{true, "title"}, {true, "line1"}, {true, "line2"}}}},
			}},
		})
	}
}

func sendEvent(event, title, line1, line2 string) {
	eventValue++
	call("POST", "/game_event", map[string]interface{}{
		"game": game, "event": event, "data": map[string]interface{}{
			"value": eventValue,
			"frame": map[string]string{"title": title, "line1": line1, "line2": line2}}})
}

//export sendGameSenseEvent
func sendGameSenseEvent(title, line1, line2 *C.char, cmd C.int) {
	sendEvent(events[cmd], C.GoString(title), C.GoString(line1), C.GoString(line2))
}

//export sendGameSenseTempEvent
func sendGameSenseTempEvent(title, line1, line2 *C.char, cmd C.int) {
	sendEvent(events[3], C.GoString(title), C.GoString(line1), C.GoString(line2))
}

// MEM_data sends the memory screen: the share in use and the memory in use in GB.
//
//export MEM_data
func MEM_data() {
	file, err := os.Open("/proc/meminfo")
	if err != nil {
		fmt.Println("MEM:", err)
		return
	}
	defer file.Close()
	kB := map[string]float64{}
	scanner := bufio.NewScanner(file)
	for scanner.Scan() {
		fields := strings.Fields(scanner.Text())
		if len(fields) >= 2 {
			kB[strings.TrimSuffix(fields[0], ":")], _ = strconv.ParseFloat(fields[1], 64)
		}
	}
	total, used := kB["MemTotal"], kB["MemTotal"]-kB["MemAvailable"]
	if total == 0 {
		fmt.Println("MEM: no MemTotal in /proc/meminfo")
		return
	}
	share := strconv.FormatFloat(float64(int64(used/total*1000+0.5))/10, 'f', -1, 64)
	sendEvent(events[2], "MEM", share+" %", fmt.Sprintf("%.1f GB", used/1024/1024))
}

// pollSettingsChanges gives the server's next settings message, "" when there is none.
//
//export pollSettingsChanges
func pollSettingsChanges() *C.char {
	C.free(unsafe.Pointer(lastPoll))
	lastPoll = C.CString(string(call("GET", "/poll_settings", nil)))
	return lastPoll
}
