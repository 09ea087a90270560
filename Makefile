# Builds the site into src/bin/ (the assembly with Mono's runtime assemblies, the stand-ins of stubs/) and the
# client files from npm into src/Files/; "make test" runs the tests against the started site.
BIN = src/bin

all: site native client

site:
	dotnet build WLEWebApp.csproj -nologo -v q

native: $(BIN)/WLEReport.dll $(BIN)/libkernel32.so

$(BIN)/WLEReport.dll: stubs/WLEReport/*.c stubs/WLEReport/*.h
	mkdir -p $(BIN)
	gcc -O2 -Wall -Wno-format-truncation -shared -fPIC -o $@ stubs/WLEReport/*.c -lpthread

$(BIN)/libkernel32.so: stubs/kernel32/kernel32.c
	mkdir -p $(BIN)
	gcc -O2 -Wall -shared -fPIC -o $@ $< -ldl

client:

test: all
	dotnet test tests/WLEWebApp.Tests.csproj -nologo

.PHONY: all site native client test
