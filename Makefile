# Builds the site into src/bin/ (the assembly with Mono's runtime assemblies, the stand-ins of stubs/) and the
# client files from npm into src/Files/; "make test" runs the tests against the started site.
BIN = src/bin

all: site native client

site:
	dotnet build WLEWebApp.csproj -nologo -v q

DATA = stubs/WLEReport/data

native: $(BIN)/WLEReport.dll $(BIN)/libkernel32.so $(DATA)/profiles/large/hits.log

$(DATA)/profiles/large/hits.log: stubs/WLEReport/large_profile.c
	mkdir -p $(DATA)/profiles/large
	gcc -O2 -o $(BIN)/large_profile $<
	$(BIN)/large_profile $@

$(BIN)/WLEReport.dll: stubs/WLEReport/*.c stubs/WLEReport/*.h
	mkdir -p $(BIN)
	gcc -O2 -Wall -Wno-format-truncation -shared -fPIC -o $@ stubs/WLEReport/wlereport.c stubs/WLEReport/report.c -lpthread

$(BIN)/libkernel32.so: stubs/kernel32/kernel32.c
	mkdir -p $(BIN)
	gcc -O2 -Wall -shared -fPIC -o $@ $< -ldl

NPM = node_modules
FILES = src/Files

client: $(NPM)/.package-lock.json
	mkdir -p $(FILES)/jquery/images $(FILES)/menu $(FILES)/amcharts/html5 $(FILES)/amcharts/flash $(FILES)/ammap/html5/maps/js
	cp $(NPM)/jquery/dist/jquery.min.js $(NPM)/jquery-ui-dist/jquery-ui.min.js $(NPM)/jquery-ui-dist/jquery-ui.min.css $(FILES)/jquery/
	cp $(NPM)/jquery-ui-dist/images/* $(FILES)/jquery/images/
	cp -r $(NPM)/jquery-contextmenu/dist/jquery.contextMenu.min.* $(NPM)/jquery-contextmenu/dist/jquery.ui.position.min.js $(NPM)/jquery-contextmenu/dist/font $(FILES)/menu/
	cp -r $(NPM)/amcharts3/amcharts/amcharts.js $(NPM)/amcharts3/amcharts/serial.js $(NPM)/amcharts3/amcharts/pie.js $(NPM)/amcharts3/amcharts/images $(FILES)/amcharts/html5/
	cp -r $(NPM)/ammap3/ammap/ammap_amcharts_extension.js $(NPM)/ammap3/ammap/images $(FILES)/ammap/html5/
	cp $(NPM)/ammap3/ammap/maps/js/worldLow.js $(NPM)/ammap3/ammap/maps/js/usaHigh.js $(FILES)/ammap/html5/maps/js/
	sed "s/module.exports=swfobject;//" $(NPM)/swfobject/index.js > $(FILES)/amcharts/flash/swfobject.js

$(NPM)/.package-lock.json: package.json
	npm ci --no-audit --no-fund

test: all
	dotnet test tests/WLEWebApp.Tests.csproj -nologo

.PHONY: all site native client test
