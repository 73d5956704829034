def greet(name):
    return "Hello, " + name

for name in ["World", "Python"]:
    print(greet(name))
