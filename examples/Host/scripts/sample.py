#!/usr/bin/env python3
# Sample script: reads the series given as argument through the run's API, saves the sum of its
# values at the run's time, and reports progress.
import json, sys, urllib.request

with open("parameters.json") as f:
    parameters = json.load(f)
series = parameters["api"]["scaladata"] + "/" + sys.argv[1]
with urllib.request.urlopen(series + "?start=2000-01-01T00:00:00Z&end=2100-01-01T00:00:00Z") as response:
    samples = json.load(response)
with open("progress.json", "w") as f:
    json.dump({"progress": 50}, f)

total = sum(s["value"] or 0 for s in samples)
body = json.dumps([{"time": parameters["time"], "value": total, "tags": ["source:sample"]}]).encode()
request = urllib.request.Request(series, data=body, method="POST", headers={"Content-Type": "application/json"})
urllib.request.urlopen(request).close()
print(f"{parameters['model']['name']}: saved {total} at {parameters['time']}, options: {list(parameters.get('options', {}))}")

with open("progress.json", "w") as f:
    json.dump({"progress": 100}, f)
